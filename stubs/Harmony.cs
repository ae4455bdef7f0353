// Stand-in for the overload of the plug-in loader's Harmony fork that patches one class: it hands
// on to Lib.Harmony, which has no PatchAll(Type).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
