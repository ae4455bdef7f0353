// The start: does the loader's part (a Plugin component, then Awake) and the game's (two charging
// stations run by the engine stand-in's frame loop, then the game's events on one of them). The
// working folder is the game's folder, so the settings are in BepInEx/config/ there.
// `dotnet run --project example -- shop` puts the run in the shop level.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

const float frameSeconds = 0.1f;

SemiFunc.inShop = args.Contains("shop");
var stations = new[] { new ChargingStation(3), new ChargingStation(4) };
var plugin = new Plugin();
plugin.Awake();
var interval = plugin.resetIntervalSeconds.Value;

void Print(ChargingStation station)
{
    var stat = StatsManager.instance.runStats.GetValueOrDefault("chargingStationChargeTotal");
    Console.WriteLine($"{Time.time,6:0.0}s station {Array.IndexOf(stations, station)}: {station}, runStats {stat}");
}

Time.Frame(frameSeconds);
Array.ForEach(stations, Print);
for (var half = 1; half <= 6; half++)
{
    while (Time.time < half * interval / 2)
    {
        Time.Frame(frameSeconds);
    }
    Array.ForEach(stations, Print);
}

Console.WriteLine("The game's events on station 0:");
stations[0].DestroyCrystal();
Print(stations[0]);
stations[0].UpdateChargeBarRPC(1);
Print(stations[0]);
stations[0].OutOfCrystalsShutdown();
Print(stations[0]);
