/*
 * Harmony prefixes on ChargingStation that, while the plugin is enabled, take over two of its
 * methods by writing its private fields by name through reflection. The Update prefix pins the
 * charge values at full and skips the original Update. The UpdateChargeBarRPC prefix only shifts
 * the segment counters and resets the curve timer. forceMaxCharge is combined with the
 * pluginEnabled config entry, so Update runs normally once either is false.
 */
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Starts true, and nothing shown here changes it.
    /// </summary>
    private bool forceMaxCharge = true;

    public bool ShouldForceMaxCharge()
    {
        return pluginEnabled.Value && forceMaxCharge;
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal partial class ChargingStationUpdatePatch
{
    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    static bool PrefixUpdate(ChargingStation __instance)
    {
        // Returning false below skips the original Update for every frame this holds, so none of
        // its own charge logic runs.
        if (Plugin.Instance.ShouldForceMaxCharge())
        {
            FieldInfo chargeIntField      = AccessTools.Field(typeof(ChargingStation), "chargeInt");
            FieldInfo chargeTotalField    = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
            FieldInfo chargeFloatField    = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
            FieldInfo segmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
            FieldInfo segmentsField       = AccessTools.Field(typeof(ChargingStation), "chargeSegments");

            List<Transform> crystals = (List<Transform>)AccessTools.Field(typeof(ChargingStation), "crystals").GetValue(__instance);

            // chargeInt becomes the crystal count; with 4 crystals in the list it is set to 4.
            chargeIntField.SetValue(__instance, crystals.Count);

            // FieldInfo.SetValue throws ArgumentException if the boxed value does not match the
            // field type, so the value is boxed as float or int to match chargeTotal's declared
            // type.
            if (chargeTotalField.FieldType == typeof(float))
                chargeTotalField.SetValue(__instance, 100f);
            else
                chargeTotalField.SetValue(__instance, 100);

            chargeFloatField.SetValue(__instance, 1f);

            int segments = (int)segmentsField.GetValue(__instance);
            // Setting the current segment equal to the segment count marks every segment as
            // filled.
            segmentCurrentField.SetValue(__instance, segments);

            return false; // bloquear Update
        }

        return true; // ejecutar normalmente
    }
}

[HarmonyPatch(typeof(ChargingStation))]
internal partial class PreventCrystalDestructionPatch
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

        // Previous must copy current before current is overwritten; swapping these lines would set
        // both to segmentPassed.
        prevField.SetValue(__instance, currField.GetValue(__instance));
        currField.SetValue(__instance, segmentPassed);
        curveField.SetValue(__instance, 0f);

        // Skips the original method body, so only these three fields change.
        return false;
    }
}
