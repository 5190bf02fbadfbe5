/*
 * Hooks the game's smelters and cooking stations so that a per-station Machine, found with
 * Machine.Of, can steer them, and swallows the local player's attacks while the Red Hammer is
 * held. Machine.Attach runs after a smelter's Awake. After that, each smelter update is bracketed
 * by OnBeforeUpdate and OnAfterUpdate, and the queued-ore, active, smoke and spawn results are
 * rewritten from the machine's Blocked, IsOwner, IsOff and SmokeOff flags. Before the native code
 * runs, ore and fuel are checked against the smelter's own conversions and fuel item. Ovens get a
 * pre-cooking hook and a clamp on catch-up time, and both station kinds tell their machine before
 * destruction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

/// <summary>
/// Red Hammer : the local player's attack is swallowed while it is equipped.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class HumanoidStartAttackPatch
{
    /// <summary>
    /// Returning false skips StartAttack, and __result false tells the caller that no attack began.
    /// Other characters, and the player without the hammer, fall through to the native method.
    /// </summary>
    static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || !RedHammer.EquippedByLocalPlayer) return true;
        __result = false;
        return false;
    }
}

/// <summary>Attaches a machine to every smelter.</summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
internal static class SmelterAwakePatch
{
    /// <summary>
    /// A postfix, so the machine attaches only after the smelter's own Awake has finished.
    /// </summary>
    static void Postfix(Smelter __instance) => Machine.Attach(__instance);
}

/// <summary>
/// Lets the smelter's machine act before and after each native update.
/// </summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
internal static class SmelterUpdatePatch
{
    /// <summary>
    /// The machine found here is handed to the postfix through __state, so one lookup serves both
    /// hooks. A null means the smelter has no machine, and then both hooks do nothing.
    /// </summary>
    static void Prefix(Smelter __instance, out Machine __state)
    {
        __state = Machine.Of(__instance);
        if (__state != null) __state.OnBeforeUpdate();
    }

    static void Postfix(Machine __state)
    {
        if (__state != null) __state.OnAfterUpdate();
    }
}

/// <summary>
/// Reports no queued ore while the owned machine is blocked.
/// </summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.GetQueuedOre))]
internal static class SmelterGetQueuedOrePatch
{
    static void Postfix(Smelter __instance, ref string __result)
    {
        // An empty result already reports no ore, so the lookup is skipped. Only the owning side
        // hides the queue; a non-owner keeps the native answer.
        if (__result.Length == 0) return;
        var machine = Machine.Of(__instance);
        if (machine != null && machine.Blocked && machine.IsOwner) __result = string.Empty;
    }
}

/// <summary>
/// Reports the furnace as inactive while the owned machine is blocked, and while a
/// remote machine is off.
/// </summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
internal static class SmelterIsActivePatch
{
    static void Postfix(Smelter __instance, ref bool __result)
    {
        if (!__result) return;
        var machine = Machine.Of(__instance);
        if (machine == null) return;
        // The owner judges by Blocked and anyone else by IsOff. For example, an owned machine that
        // is off but not blocked still reports active here.
        if (machine.IsOwner ? machine.Blocked : machine.IsOff) __result = false;
    }
}

/// <summary>
/// Switches the smoke spawner off while the machine wants no smoke, and flags the
/// blocked smoke of an owned, blocked machine that uses no input.
/// </summary>
[HarmonyPatch(typeof(Smelter), "UpdateSmoke")]
internal static class SmelterUpdateSmokePatch
{
    static void Postfix(Smelter __instance)
    {
        var machine = Machine.Of(__instance);
        if (machine == null) return;

        var off = machine.SmokeOff;
        // The spawner is written only when its enabled state disagrees with off, so an unchanged
        // state causes no write.
        if (__instance.m_smokeSpawner != null && __instance.m_smokeSpawner.enabled == off)
            __instance.m_smokeSpawner.enabled = !off;
        if (off) Machine.BlockedSmokeRef(__instance) = false;

        // This runs after the clear above, so for an owned, blocked machine that uses no input the
        // flag ends true even while SmokeOff holds.
        if (!machine.UsesInput && machine.Blocked && machine.IsOwner) Machine.BlockedSmokeRef(__instance) = true;
    }
}

/// <summary>
/// Lets the machine take over a spawn ; otherwise the native spawn is counted.
/// </summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
internal static class SmelterSpawnPatch
{
    static bool Prefix(Smelter __instance, string ore, int stack)
    {
        var machine = Machine.Of(__instance);
        if (machine == null) return true;
        // When InterceptSpawn claims the output, the native Spawn is skipped and nothing is
        // counted. Otherwise CountVanillaSpawn records the stack before the native spawn runs.
        if (machine.InterceptSpawn(ore, stack)) return false;
        machine.CountVanillaSpawn(stack);
        return true;
    }
}

/// <summary>Ore consumed: wakes the machine and feeds it a dose when it wants one.</summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.RemoveOneOre))]
internal static class SmelterRemoveOneOrePatch
{
    static void Postfix(Smelter __instance)
    {
        var machine = Machine.Of(__instance);
        // Machines without inputs and copies that are not the owner are left alone. Wake runs on
        // every removal, but a dose is fed only when the machine is unblocked and wants one.
        if (machine == null || machine.Inputs.Count == 0 || !machine.IsOwner) return;

        machine.Wake();
        if (!machine.Blocked && machine.WantsFeed) machine.FeedDose();
    }
}

/// <summary>Only ores the furnace recipes actually accept: no ore is lost for nothing.</summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
internal static class SmelterOnAddOrePatch
{
    static bool Prefix(Smelter __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Items without a drop prefab are left to the native check.
        if (item == null || item.m_dropPrefab == null) return true;
        // An item passes when any conversion's source object has the same name as its drop prefab.
        // With no match, OnAddOre is skipped and reports false.
        foreach (var conversion in __instance.m_conversion)
        {
            if (conversion != null && conversion.m_from != null
                && conversion.m_from.gameObject.name == item.m_dropPrefab.name) return true;
        }
        __result = false;
        return false;
    }
}

/// <summary>Only the smelter's own fuel item is accepted.</summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
internal static class SmelterOnAddFuelPatch
{
    static bool Prefix(Smelter __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // With no item, or no fuel item set on the smelter, the native method decides.
        if (item == null || __instance.m_fuelItem == null) return true;
        // Fuel is matched by the shared item name, not by object identity, so any stack carrying
        // that name passes.
        if (item.m_shared.m_name == __instance.m_fuelItem.m_itemData.m_shared.m_name) return true;
        __result = false;
        return false;
    }
}

/// <summary>Destroyed : the machine is told first.</summary>
[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnDestroyed))]
internal static class SmelterOnDestroyedPatch
{
    /// <summary>
    /// A prefix, so the machine hears of the destruction while the smelter still exists.
    /// </summary>
    static void Prefix(Smelter __instance)
    {
        var machine = Machine.Of(__instance);
        if (machine != null) machine.OnDestroyedByPlayer();
    }
}

/// <summary>Appends the link hint to the oven's hover texts, once.</summary>
[HarmonyPatch]
internal static class CookingStationHoverPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(CookingStation), "GetHoverText");
        yield return AccessTools.Method(typeof(CookingStation), "HoverText");
        yield return AccessTools.Method(typeof(CookingStation), "OnHoverFuelSwitch");
    }

    static void Postfix(CookingStation __instance, ref string __result)
    {
        if (!RedHammer.EquippedByLocalPlayer) return;
        // HoverSuffix is given the lookup result even when it is null. A null suffix adds nothing.
        var suffix = LinkController.HoverSuffix(Machine.Of(__instance));
        // The EndsWith check leaves alone a text that already ends with the suffix, for example
        // one that has already passed through another patched hover method.
        if (suffix != null && __result != null && !__result.EndsWith(suffix)) __result += suffix;
    }
}

/// <summary>
/// Lets the oven's machine act before each cooking update.
/// </summary>
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
internal static class CookingStationUpdateCookingPatch
{
    static void Prefix(CookingStation __instance)
    {
        var machine = Machine.Of(__instance);
        // A prefix, so the machine acts before UpdateCooking reads the oven's state.
        if (machine != null) machine.OvenBeforeCooking();
    }
}

/// <summary>
/// The machine limits the oven's catch-up time.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
internal static class CookingStationDeltaTimePatch
{
    static void Postfix(CookingStation __instance, ref float __result)
    {
        var machine = Machine.Of(__instance);
        // Every delta the oven computes passes through LimitCatchUp, and its return value replaces
        // the native one.
        if (machine != null) __result = machine.LimitCatchUp(__result);
    }
}

/// <summary>Destroyed : the machine is told first.</summary>
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnDestroyed))]
internal static class CookingStationOnDestroyedPatch
{
    static void Prefix(CookingStation __instance)
    {
        var machine = Machine.Of(__instance);
        if (machine != null) machine.OnDestroyedByPlayer();
    }
}

/// <summary>Appends the link hint to the smelter's hover texts.</summary>
[HarmonyPatch]
internal static class SmelterHoverPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverAddOre));
        yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverAddFuel));
        yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverEmptyOre));
    }

    static void Postfix(Smelter __instance, ref string __result)
    {
        if (!RedHammer.EquippedByLocalPlayer) return;
        var suffix = LinkController.HoverSuffix(Machine.Of(__instance));
        if (suffix != null) __result += suffix;
    }
}
