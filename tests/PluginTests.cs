/*
 * Tests the Beta Energy Crystals plug-in against charging stations. Each test sets the shop flag
 * and saved run charge, builds stations, writes the config and loads the plug-in through Load,
 * then advances game time in 0.1-second frames with Run. Private station fields are read back
 * through Harmony's Traverse. The constructor removes this plug-in's patches, resets time, the
 * shop flag and run stats, and deletes the config file, so no test sees another's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The stand-ins keep static state and Harmony patches last for the process, so the tests run one
// at a time and each starts from a clean game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// This matches the path the config stub builds from the plug-in GUID, relative to the working
    /// folder.
    /// </summary>
    private const string configPath = "BepInEx/config/Xero.betaenergycrystals.cfg";

    public PluginTests()
    {
        // UnpatchAll with the plug-in's own ID removes only its patches, which would otherwise
        // stack up as each test's Load patches again.
        new Harmony("Xero.betaenergycrystals").UnpatchAll("Xero.betaenergycrystals");
        Time.Reset();
        SemiFunc.inShop = false;
        // A fresh StatsManager gives each test empty run stats; tests needing a saved charge set
        // it after this.
        StatsManager.instance = new StatsManager();
        if (File.Exists(configPath))
        {
            File.Delete(configPath);
        }
    }

    // Writes the settings into the config file, then loads the plug-in as the loader does.
    private static void Load(bool enabled = true, float interval = 60f)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        // A bool interpolates as True or False, which the config reader converts back; an interval
        // of 10f is written as 10.
        File.WriteAllText(configPath, $"[Settings]\nEnablePlugin = {enabled}\nResetIntervalSeconds = {interval}\n");
        new Plugin().Awake();
    }

    private static void Run(float seconds)
    {
        // Rounding the frame count keeps float division error from adding or dropping a frame: 65
        // seconds gives 650 frames, 19.5 gives 195 and 0.1 gives one.
        for (var i = 0; i < Math.Round(seconds / 0.1f); i++)
        {
            Time.Frame(0.1f);
        }
    }

    private static T Field<T>(ChargingStation station, string name)
    {
        return Traverse.Create(station).Field<T>(name).Value;
    }

    private static int Crystals(ChargingStation station)
    {
        return Field<List<Transform>>(station, "crystals").Count;
    }

    [Fact]
    public void LoadWritesDefaultSettingsAndAppliesPatches()
    {
        // The stub logger writes to the console, so output is captured for the load message and
        // the real writer is restored before any assert can fail.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        var plugin = new Plugin();
        plugin.Awake();
        Console.SetOut(console);

        Assert.Same(plugin, Plugin.Instance);
        Assert.Contains("Beta Energy Crystals loaded.", output.ToString());
        var config = File.ReadAllText(configPath);
        Assert.Contains("[Settings]", config);
        Assert.Contains("EnablePlugin = True", config);
        Assert.Contains("ResetIntervalSeconds = 60", config);
        // Only patches owned by this plug-in's ID are counted, and names are sorted so the
        // comparison does not depend on patch order.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Xero.betaenergycrystals"))
            .Select(m => m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "DestroyCrystal", "OutOfCrystalsShutdown", "Start", "Update", "UpdateChargeBarRPC" }, patched);
    }

    [Fact]
    public void StartFillsAStationFromASavedCharge()
    {
        // In the shop no Update patch touches the bar, so its scale is the Start refill's alone.
        SemiFunc.inShop = true;
        // A saved charge of 40 is below full, so the asserts below show Start refilling to 100
        // rather than keeping the saved value.
        StatsManager.instance.runStats["chargingStationChargeTotal"] = 40;
        var station = new ChargingStation(3);
        Load();
        Run(0.1f);

        Assert.Equal(100, Field<int>(station, "chargeTotal"));
        Assert.Equal(3, Field<int>(station, "chargeInt"));
        Assert.Equal(1f, Field<float>(station, "chargeFloat"));
        Assert.Equal(3, Field<int>(station, "chargeSegmentCurrent"));
        Assert.Equal(new Vector3(1f, 1f, 1f), Field<Transform>(station, "chargeBar").localScale);
    }

    [Fact]
    public void StartFillsAStationWithNoChargeBar()
    {
        StatsManager.instance.runStats["chargingStationChargeTotal"] = 40;
        // With no charge bar, the Start refill still runs and must not depend on scaling a bar.
        var station = new ChargingStation(3, withChargeBar: false);
        Load();
        Run(0.1f);

        Assert.Equal(100, Field<int>(station, "chargeTotal"));
    }

    [Fact]
    public void UpdateHoldsTheChargeFullAfterTheGamesUpdate()
    {
        var station = new ChargingStation(3);
        Load();
        // 65 seconds spans the default 60-second refill, after which the charge is held at 100 in
        // both the station and run stats.
        Run(65f);

        Assert.Equal(100, Field<int>(station, "chargeTotal"));
        Assert.Equal(1f, Field<float>(station, "chargeFloat"));
        Assert.Equal(100, StatsManager.instance.runStats["chargingStationChargeTotal"]);
    }

    [Fact]
    public void InTheShopTheChargeIsLeftToTheGamesUpdate()
    {
        SemiFunc.inShop = true;
        var station = new ChargingStation(3);
        Load();
        Run(65f);

        // With no refill in the shop, the game's own drain is what leaves 95, mirrored into run
        // stats.
        Assert.Equal(95, Field<int>(station, "chargeTotal"));
        Assert.Equal(95, StatsManager.instance.runStats["chargingStationChargeTotal"]);
    }

    [Fact]
    public void GamesUpdateIsSkippedUntilTheFirstTimedRefill()
    {
        // Only the game's Update moves chargeCurveTime on.
        var station = new ChargingStation(3);
        Load();
        Run(59.5f);
        // At 59.5 seconds the curve time is still 0, proving the game's Update never ran before
        // the first refill.
        Assert.Equal(0f, Field<float>(station, "chargeCurveTime"));

        Run(1f);
        Assert.True(Field<float>(station, "chargeCurveTime") > 0f);
    }

    [Fact]
    public void TimedRefillFillsEveryStationAtTheConfiguredInterval()
    {
        SemiFunc.inShop = true;
        var stations = new[] { new ChargingStation(3), new ChargingStation(4) };
        Load(interval: 10f);
        // At 19.5 seconds the refill at 10 has drained back into the 90 to 93 range; the next
        // second crosses the refill at 20.
        Run(19.5f);
        Assert.All(stations, s => Assert.InRange(Field<int>(s, "chargeTotal"), 90, 93));

        Run(1f);
        Assert.All(stations, s => Assert.InRange(Field<int>(s, "chargeTotal"), 99, 100));
    }

    [Fact]
    public void OutOfCrystalsShutdownIsSkipped()
    {
        var station = new ChargingStation(3);
        Load();
        station.OutOfCrystalsShutdown();

        // The skipped shutdown leaves shutDown false.
        Assert.False(Field<bool>(station, "shutDown"));
    }

    [Fact]
    public void DestroyCrystalIsSkipped()
    {
        var station = new ChargingStation(3);
        Load();
        station.DestroyCrystal();

        Assert.Equal(3, Crystals(station));
    }

    [Fact]
    public void ChargeBarUpdateMovesTheSegmentsAndKeepsTheCrystals()
    {
        var station = new ChargingStation(3);
        Load();
        Run(0.1f);
        // Asking for segment 1 from 3 moves the segment fields but, with DestroyCrystal skipped,
        // removes no crystal.
        station.UpdateChargeBarRPC(1);

        Assert.Equal(3, Field<int>(station, "chargeSegmentPrevious"));
        Assert.Equal(1, Field<int>(station, "chargeSegmentCurrent"));
        Assert.Equal(3, Crystals(station));
    }

    [Fact]
    public void DisabledInTheConfigFileLetsTheGameRunAndNoRefillComes()
    {
        var station = new ChargingStation(3);
        Load(enabled: false);
        Run(65f);

        // Drained since load with no refill at 60 seconds, and one segment's crystal gone.
        Assert.Equal(45, Field<int>(station, "chargeTotal"));
        Assert.Equal(2, Crystals(station));
        station.DestroyCrystal();
        Assert.Equal(1, Crystals(station));
        station.OutOfCrystalsShutdown();
        Assert.True(Field<bool>(station, "shutDown"));
    }
}
