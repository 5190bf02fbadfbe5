/*
 * Connects containers to the Chests registry and enforces each chest's item filter wherever an
 * item enters from another inventory: grid drops, both MoveItemToThis overloads and MoveAll.
 * Chests.Attach runs after a container's Awake, and Chests.Of finds a chest by its inventory. A
 * null from Chests.Of means the inventory is not a registered chest, and then the native code runs
 * untouched. Checking a container for changes re-tints its chest, and while the Red Hammer is
 * equipped the hover text gains the custom name and a link hint.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.EventSystems;

namespace FireKeeper;

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerAwakePatch
{
    static void Postfix(Container __instance) => Chests.Attach(__instance);
}

/// <summary>
/// Re-tints the chest whenever its contents are checked for changes.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
internal static class ContainerCheckForChangesPatch
{
    static void Postfix(Container __instance)
    {
        var chest = Chests.Of(__instance.GetInventory());
        if (chest != null) chest.RefreshTint();
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class ContainerHoverPatch
{
    static void Postfix(Container __instance, ref string __result)
    {
        if (!RedHammer.EquippedByLocalPlayer) return;
        var chest = Chests.Of(__instance.GetInventory());
        if (chest == null) return;

        var name = chest.CustomName;
        // The name goes on its own coloured line above the native text. With no name, only the
        // suffix is added.
        if (!string.IsNullOrEmpty(name)) __result = "<color=#FFC061>" + name + "</color>\n" + __result;
        __result += LinkController.ChestHoverSuffix;
    }
}

/// <summary>
/// A drop from another inventory is refused when the chest's filter does not accept the item.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class InventoryGridDropItemPatch
{
    static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
    {
        var inventory = __instance.GetInventory();
        // Moves within the same inventory are never filtered, so items already in a chest can be
        // rearranged even if the filter rejects them.
        if (inventory == null || fromInventory == inventory) return true;
        var chest = Chests.Of(inventory);
        if (chest == null || chest.Accepts(item, true)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// A move from another inventory is refused when the chest's filter does not accept the item.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
internal static class InventoryMoveItemToThisPatch
{
    static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == __instance) return true;
        var chest = Chests.Of(__instance);
        // This overload returns nothing, so returning false on its own cancels the move.
        return chest == null || chest.Accepts(item, true);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
internal static class InventoryMoveItemToThisAtPatch
{
    static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
    {
        if (fromInventory == __instance) return true;
        var chest = Chests.Of(__instance);
        if (chest == null || chest.Accepts(item, true)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// A MoveAll into a filtered chest moves, one by one, only the unequipped items the
/// filter accepts.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class InventoryMoveAllPatch
{
    static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        var chest = Chests.Of(__instance);
        // Chests with no InputFilter fall through to the native MoveAll.
        if (chest == null || fromInventory == __instance || chest.InputFilter == null) return true;

        // The list copy lets MoveItemToThis take items out of fromInventory during the loop. Each
        // call goes through the patched two-argument overload, which checks Accepts again with
        // true.
        foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            if (!item.m_equipped && chest.Accepts(item, false)) __instance.MoveItemToThis(fromInventory, item);
        // The native MoveAll never runs for a filtered chest, so rejected and equipped items stay
        // in fromInventory.
        return false;
    }
}
