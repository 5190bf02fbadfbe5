/*
 * Raises every windmill's reported power to at least Settings.WindmillMinPower. Priority.Last
 * makes it run after postfixes of higher priority, so it sees their value.
 */
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

/// <summary>
/// Raises the windmill's power output to the configured floor.
/// </summary>
[HarmonyPatch(typeof(Windmill), nameof(Windmill.GetPowerOutput))]
[HarmonyPriority(Priority.Last)]
internal static class WindmillPowerPatch
{
    static void Postfix(ref float __result)
    {
        var minimum = Settings.WindmillMinPower;
        if (__result < minimum) __result = minimum;
    }
}
