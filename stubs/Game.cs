// Stand-in for the game's classes that the plug-in patches and reads (the game is not rebuilt):
// a charging station whose charge runs down, the shop check and the run stats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ChargingStation : MonoBehaviour
{
    // Seconds that a full charge lasts while the game's Update runs.
    private const float secondsOfCharge = 120f;

    private int chargeInt;
    private int chargeTotal;
    private float chargeFloat;
    private Transform chargeBar;
    private int chargeSegments;
    private int chargeSegmentCurrent;
    private int chargeSegmentPrevious;
    private float chargeCurveTime;
    private List<Transform> crystals;
    private bool shutDown;

    // One charge segment per crystal, as a level would set it up.
    public ChargingStation(int crystalCount, bool withChargeBar = true)
    {
        crystals = Enumerable.Range(0, crystalCount).Select(_ => new Transform()).ToList();
        chargeBar = withChargeBar ? new Transform() : null;
        chargeSegments = crystalCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The charge carries over from the run's last level.
        chargeTotal = StatsManager.instance.runStats.GetValueOrDefault("chargingStationChargeTotal", 100);
        chargeFloat = chargeTotal / 100f;
        chargeInt = crystals.Count;
        chargeSegmentCurrent = (int)MathF.Ceiling(chargeFloat * chargeSegments);
        if (chargeBar != null)
        {
            chargeBar.localScale = new Vector3(chargeFloat, 1f, 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (shutDown) return;
        chargeCurveTime += Time.deltaTime;
        chargeFloat = MathF.Max(0f, chargeFloat - Time.deltaTime / secondsOfCharge);
        chargeTotal = (int)(chargeFloat * 100f);
        if (chargeBar != null)
        {
            chargeBar.localScale = new Vector3(chargeFloat, 1f, 1f);
        }
        var segment = (int)MathF.Ceiling(chargeFloat * chargeSegments);
        if (segment < chargeSegmentCurrent)
        {
            UpdateChargeBarRPC(segment);
        }
        if (chargeFloat <= 0f)
        {
            OutOfCrystalsShutdown();
        }
        StatsManager.instance.runStats["chargingStationChargeTotal"] = chargeTotal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutOfCrystalsShutdown()
    {
        shutDown = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCrystal()
    {
        if (crystals.Count == 0) return;
        crystals.RemoveAt(crystals.Count - 1);
        chargeInt = crystals.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateChargeBarRPC(int segmentPassed)
    {
        chargeSegmentPrevious = chargeSegmentCurrent;
        chargeSegmentCurrent = segmentPassed;
        chargeCurveTime = 0f;
        DestroyCrystal();
    }

    public override string ToString()
    {
        return $"chargeTotal {chargeTotal}, chargeInt {chargeInt}, crystals {crystals.Count}, " +
            $"segment {chargeSegmentCurrent} (previous {chargeSegmentPrevious}), shut down {shutDown}";
    }
}

public static class SemiFunc
{
    // Set by the host when the run is in the shop level.
    public static bool inShop;

    public static bool RunIsShop()
    {
        return inShop;
    }
}

public class StatsManager
{
    public static StatsManager instance = new StatsManager();

    public Dictionary<string, int> runStats = new Dictionary<string, int>();
}
