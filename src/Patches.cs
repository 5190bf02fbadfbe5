/*
 * Harmony hooks that route game events to Fires: fireplace Start, cooking station Awake (which
 * also calls Machine.Attach), and shield fuel reads and writes.
 */
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

[HarmonyPatch(typeof(Fireplace), "Start")]
internal static class FireplaceStartPatch
{
    private static void Postfix(Fireplace __instance) => Fires.OnFireplaceStart(__instance);
}

[HarmonyPatch(typeof(CookingStation), "Awake")]
internal static class CookingStationAwakePatch
{
    private static void Postfix(CookingStation __instance)
    {
        Fires.OnCookingStationAwake(__instance);
        Machine.Attach(__instance);
    }
}

[HarmonyPatch(typeof(ShieldGenerator), "GetFuel")]
internal static class ShieldGeneratorGetFuelPatch
{
    /// <summary>
    /// Reads report full fuel, and writes are replaced with the maximum, so stored fuel also stays
    /// full.
    /// </summary>
    private static void Postfix(ShieldGenerator __instance, ref float __result)
    { if (Fires.ShieldUnlimited(__instance)) __result = __instance.m_maxFuel; }
}

[HarmonyPatch(typeof(ShieldGenerator), "SetFuel")]
internal static class ShieldGeneratorSetFuelPatch
{
    private static void Prefix(ShieldGenerator __instance, ref float fuel)
    { if (Fires.ShieldUnlimited(__instance)) fuel = __instance.m_maxFuel; }
}
