/*
 * Keeps every ChargingStation at full charge through Harmony patches and a repeating coroutine.
 * Start and Update postfixes write full-charge values into the station's private fields by
 * reflection, and prefixes on OutOfCrystalsShutdown and DestroyCrystal skip those methods. All
 * patches read the shared Plugin.Instance and its EnablePlugin entry each time they are called, so
 * they do nothing while it is false.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using BepInEx.Configuration;

[BepInPlugin("Xero.betaenergycrystals", "Beta Energy Crystals", "1.7.0")]
public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake before any patching, since every patch reaches the config through it.
    /// </summary>
    public static Plugin Instance { get; private set; }
    private readonly Harmony harmony = new Harmony("Xero.betaenergycrystals");
    internal ConfigEntry<bool> pluginEnabled;
    internal ConfigEntry<float> resetIntervalSeconds;

    public void Awake()
    {
        Instance = this;
        Logger.LogInfo("Beta Energy Crystals loaded.");

        pluginEnabled = Config.Bind("Settings", "EnablePlugin", true, "Activa o desactiva el plugin.");
        resetIntervalSeconds = Config.Bind("Settings", "ResetIntervalSeconds", 60f, "Tiempo en segundos para reiniciar la carga.");

        // Patches are applied even when the plugin is disabled, because each patch checks
        // pluginEnabled itself at call time.
        harmony.PatchAll(typeof(ChargingStationPatches));
        harmony.PatchAll(typeof(ChargingStationUpdatePatch));
        harmony.PatchAll(typeof(PreventShutdownPatch));
        harmony.PatchAll(typeof(PreventCrystalDestructionPatch));

        // The coroutine is started only here, so enabling the setting after load does not start
        // it.
        if (pluginEnabled.Value)
        {
            StartCoroutine(PeriodicChargeReset());
        }
    }

    private IEnumerator PeriodicChargeReset()
    {
        // The condition is checked before the wait, so turning the setting off mid-wait still
        // allows one more reset before the loop ends. With the default of 60, resets happen at
        // about 60s, 120s and so on.
        while (pluginEnabled.Value)
        {
            yield return new WaitForSeconds(resetIntervalSeconds.Value);
            var stations = Object.FindObjectsByType<ChargingStation>(FindObjectsSortMode.None);

            // activar flag temporal
            forceMaxCharge = true;

            foreach (var station in stations)
            {
                SetFullCharge(station);
            }

            // apagar flag
            forceMaxCharge = false;
        }
    }

    /// <summary>
    /// Sets chargeInt to the crystal count, chargeFloat to 1, the current segment to the segment
    /// total and the bar scale to 1.
    /// </summary>
    public void SetFullCharge(ChargingStation station)
    {
        var chargeIntField = AccessTools.Field(typeof(ChargingStation), "chargeInt");
        var chargeTotalField = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
        var chargeFloatField = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
        var chargeBarField = AccessTools.Field(typeof(ChargingStation), "chargeBar");
        var chargeSegmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
        var chargeSegmentsField = AccessTools.Field(typeof(ChargingStation), "chargeSegments");

        var crystals = (List<Transform>)AccessTools.Field(typeof(ChargingStation), "crystals").GetValue(station);

        chargeIntField.SetValue(station, crystals.Count);
        // FieldInfo.SetValue throws if the boxed value does not match the field's type, so 100 is
        // written as a float or an int to match.
        if (chargeTotalField.FieldType == typeof(float))
        {
            chargeTotalField.SetValue(station, 100f);
        }
        else
        {
            chargeTotalField.SetValue(station, 100);
        }
        chargeFloatField.SetValue(station, 1f);

        // The unboxing cast requires chargeSegments to be an int field.
        int segments = (int)chargeSegmentsField.GetValue(station);
        chargeSegmentCurrentField.SetValue(station, segments);

        var chargeBar = (Transform)chargeBarField.GetValue(station);
        if (chargeBar != null)
        {
            chargeBar.localScale = new Vector3(1f, 1f, 1f);
        }
    }
}

[HarmonyPatch(typeof(ChargingStation))]
class ChargingStationPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void PostfixStart(ChargingStation __instance)
    {
        if (!Plugin.Instance.pluginEnabled.Value) return;
        Plugin.Instance.SetFullCharge(__instance);
    }
}

[HarmonyPatch(typeof(ChargingStation))]
partial class ChargingStationUpdatePatch
{
    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void PostfixUpdate(ChargingStation __instance)
    {
        // Repeats the SetFullCharge writes every frame after the game's own Update, so any drain
        // applied that frame is overwritten.
        if (!Plugin.Instance.pluginEnabled.Value) return;
        // Stations in the shop are left as the game sets them.
        if (SemiFunc.RunIsShop()) return;

        var chargeIntField = AccessTools.Field(typeof(ChargingStation), "chargeInt");
        var chargeTotalField = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
        var chargeFloatField = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
        var chargeSegmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
        var chargeSegmentsField = AccessTools.Field(typeof(ChargingStation), "chargeSegments");
        var chargeBarField = AccessTools.Field(typeof(ChargingStation), "chargeBar");

        var crystals = (List<Transform>)AccessTools.Field(typeof(ChargingStation), "crystals").GetValue(__instance);
        chargeIntField.SetValue(__instance, crystals.Count);

        if (chargeTotalField.FieldType == typeof(float))
        {
            chargeTotalField.SetValue(__instance, 100f);
        }
        else
        {
            chargeTotalField.SetValue(__instance, 100);
        }
        chargeFloatField.SetValue(__instance, 1f);

        int segments = (int)chargeSegmentsField.GetValue(__instance);
        chargeSegmentCurrentField.SetValue(__instance, segments);

        var chargeBar = (Transform)chargeBarField.GetValue(__instance);
        if (chargeBar != null)
        {
            chargeBar.localScale = new Vector3(1f, 1f, 1f);
        }

        // Also pins the run's stored charge total at 100.
        StatsManager.instance.runStats["chargingStationChargeTotal"] = 100;
    }
}

[HarmonyPatch(typeof(ChargingStation))]
class PreventShutdownPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("OutOfCrystalsShutdown")]
    private static bool PrefixOutOfCrystalsShutdown()
    {
        // A Harmony prefix returning false skips the original, so the shutdown runs only while the
        // plugin is disabled.
        return !Plugin.Instance.pluginEnabled.Value;
    }
}

[HarmonyPatch(typeof(ChargingStation))]
partial class PreventCrystalDestructionPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("DestroyCrystal")]
    private static bool PrefixDestroyCrystal()
    {
        // Same rule as the shutdown patch: crystals are destroyed only while the plugin is
        // disabled.
        return !Plugin.Instance.pluginEnabled.Value;
    }
}
