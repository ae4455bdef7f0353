// Stand-in for the Unity engine (not rebuilt): live objects, transforms, MonoBehaviour with
// coroutines, and a plain frame loop that a host calls to advance the game clock.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public record struct Vector3(float x, float y, float z);

    public class Object
    {
        internal static readonly List<Object> live = new();

        public Object()
        {
            live.Add(this);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return live.OfType<T>().ToArray();
        }
    }

    public class Transform : Object
    {
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            Time.Resume(new Coroutine { routine = routine });
        }
    }

    internal class Coroutine
    {
        public IEnumerator routine;
        public float resumeAt;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        private static readonly List<Coroutine> waiting = new();

        // Forgets every live object and coroutine and sets the clock back to 0.
        public static void Reset()
        {
            Object.live.Clear();
            waiting.Clear();
            time = 0f;
            deltaTime = 0f;
        }

        // One frame: the clock moves on, each new MonoBehaviour gets its Start, then every one its Update,
        // then the coroutines whose wait has passed resume.
        public static void Frame(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            var behaviours = Object.live.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
            {
                Call(behaviour, "Update");
            }
            foreach (var coroutine in waiting.Where(c => c.resumeAt <= time).ToList())
            {
                waiting.Remove(coroutine);
                Resume(coroutine);
            }
        }

        internal static void Resume(Coroutine coroutine)
        {
            if (coroutine.routine.MoveNext())
            {
                var wait = coroutine.routine.Current as WaitForSeconds;
                coroutine.resumeAt = time + (wait?.seconds ?? 0f);
                waiting.Add(coroutine);
            }
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            behaviour.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
        }
    }
}
