using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

[BepInPlugin("Xero.betaenergycrystals", "Beta Energy Crystals", "1.6.0")]
public class Plugin : BaseUnityPlugin
{
    public static Plugin Instance { get; private set; }

    private readonly Harmony harmony = new Harmony("Xero.betaenergycrystals");

    internal ConfigEntry<bool> pluginEnabled;
    internal ConfigEntry<float> resetIntervalSeconds;
    /// <summary>
    /// Starts true, so Update is replaced by the forced refill from load until the first timed
    /// reset sets it back to false.
    /// </summary>
    private bool forceMaxCharge = true;

    public void Awake()
    {
        // Set before patching, since every patch reads Plugin.Instance.
        Instance = this;
        Logger.LogInfo("Beta Energy Crystals loaded.");

        pluginEnabled = Config.Bind("Settings", "EnablePlugin", true, "Activa o desactiva el plugin.");
        resetIntervalSeconds = Config.Bind("Settings", "ResetIntervalSeconds", 60f,
            "Tiempo en segundos para reiniciar la carga.");

        harmony.PatchAll(typeof(ChargingStationPatches));
        harmony.PatchAll(typeof(ChargingStationUpdatePatch));
        harmony.PatchAll(typeof(PreventShutdownPatch));
        harmony.PatchAll(typeof(PreventCrystalDestructionPatch));

        // Checked only here; turning the setting on later in a session does not start the timer.
        if (pluginEnabled.Value)
            StartCoroutine(PeriodicChargeReset());
    }

    private System.Collections.IEnumerator PeriodicChargeReset()
    {
        // Rechecked once per interval, so turning the setting off ends the loop after the current
        // wait.
        while (pluginEnabled.Value)
        {
            // Waits first; the Start postfix already fills each station as it starts.
            yield return new WaitForSeconds(resetIntervalSeconds.Value);

            // activar flag temporal
            forceMaxCharge = true;

            foreach (ChargingStation station in FindObjectsOfType<ChargingStation>())
            {
                SetFullCharge(station);
            }

            // apagar flag
            forceMaxCharge = false;
        }
    }

    public void SetFullCharge(ChargingStation station)
    {
        FieldInfo chargeIntField      = AccessTools.Field(typeof(ChargingStation), "chargeInt");
        FieldInfo chargeTotalField    = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
        FieldInfo chargeFloatField    = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
        FieldInfo chargeBarField      = AccessTools.Field(typeof(ChargingStation), "chargeBar");
        FieldInfo segmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
        FieldInfo segmentsField       = AccessTools.Field(typeof(ChargingStation), "chargeSegments");

        List<Transform> crystals = (List<Transform>)AccessTools.Field(typeof(ChargingStation), "crystals").GetValue(station);

        // One charge unit per crystal in the list.
        chargeIntField.SetValue(station, crystals.Count);

        // Match the field's type, because a boxed value of another numeric type makes SetValue
        // throw.
        if (chargeTotalField.FieldType == typeof(float))
            chargeTotalField.SetValue(station, 100f);
        else
            chargeTotalField.SetValue(station, 100);

        chargeFloatField.SetValue(station, 1f);

        // The unboxing cast only works if the field is an int.
        int segments = (int)segmentsField.GetValue(station);
        segmentCurrentField.SetValue(station, segments);

        Transform bar = (Transform)chargeBarField.GetValue(station);
        // The bar may be unassigned; only its scale depends on it.
        if (bar != null)
            bar.localScale = new Vector3(1f, 1f, 1f);
    }

    public bool ShouldForceMaxCharge()
    {
        return pluginEnabled.Value && forceMaxCharge;
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal class ChargingStationPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    static void PostfixStart(ChargingStation __instance)
    {
        if (!Plugin.Instance.pluginEnabled.Value) 
            return;

        Plugin.Instance.SetFullCharge(__instance);
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal class ChargingStationUpdatePatch
{
    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    static bool PrefixUpdate(ChargingStation __instance)
    {
        if (Plugin.Instance.ShouldForceMaxCharge())
        {
            FieldInfo chargeIntField      = AccessTools.Field(typeof(ChargingStation), "chargeInt");
            FieldInfo chargeTotalField    = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
            FieldInfo chargeFloatField    = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
            FieldInfo segmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
            FieldInfo segmentsField       = AccessTools.Field(typeof(ChargingStation), "chargeSegments");

            List<Transform> crystals = (List<Transform>)AccessTools.Field(typeof(ChargingStation), "crystals").GetValue(__instance);

            chargeIntField.SetValue(__instance, crystals.Count);

            if (chargeTotalField.FieldType == typeof(float))
                chargeTotalField.SetValue(__instance, 100f);
            else
                chargeTotalField.SetValue(__instance, 100);

            chargeFloatField.SetValue(__instance, 1f);

            int segments = (int)segmentsField.GetValue(__instance);
            segmentCurrentField.SetValue(__instance, segments);

            // Returning false skips the original Update for this frame.
            return false; // bloquear Update
        }

        return true; // ejecutar normalmente
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal class PreventShutdownPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("OutOfCrystalsShutdown")]
    static bool PrefixOutOfCrystalsShutdown()
    {
        // Returning false skips the shutdown while enabled; otherwise the original runs.
        return !Plugin.Instance.pluginEnabled.Value;
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal class PreventCrystalDestructionPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("UpdateChargeBarRPC")]
    static bool PrefixUpdateChargeBarRPC(ChargingStation __instance, int segmentPassed)
    {
        if (!Plugin.Instance.pluginEnabled.Value)
            return true;

        FieldInfo prevField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentPrevious");
        FieldInfo currField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
        FieldInfo curveField = AccessTools.Field(typeof(ChargingStation), "chargeCurveTime");

        // Copy current into previous before overwriting current, or both would hold segmentPassed.
        prevField.SetValue(__instance, currField.GetValue(__instance));
        currField.SetValue(__instance, segmentPassed);
        curveField.SetValue(__instance, 0f);

        // Skips the original method body; the three field writes above are all that is kept.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("DestroyCrystal")]
    static bool PrefixDestroyCrystal()
    {
        return !Plugin.Instance.pluginEnabled.Value;
    }
}
