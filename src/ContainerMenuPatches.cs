/*
 * Forwards inventory screen events to MenuHost. The inventory's creation and hiding are reported
 * after the native methods run. While the menu is open, shift-clicks and right-clicks go to
 * MenuHost.ShiftClick first. A prefix returning false skips the engine's handler, so a click is
 * consumed only when ShiftClick reports that it handled it.
 */
using HarmonyLib;

namespace FireKeeper;

/// <summary>Tells the menu host once the inventory exists.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
internal static class InventoryGuiAwakePatch
{
    static void Postfix() => MenuHost.OnInventoryAwake();
}

/// <summary>Tells the menu host once the inventory is hidden.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryGuiHidePatch
{
    static void Postfix() => MenuHost.OnInventoryHidden();
}

/// <summary>
/// A move-modifier click is offered to the open menu first ; the engine handles it only
/// when the menu did not.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class InventoryGuiOnSelectedItemPatch
{
    static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        // Clicks without the move modifier keep their native handling even while the menu is open.
        if (mod != InventoryGrid.Modifier.Move || !MenuHost.IsOpen) return true;
        return !MenuHost.ShiftClick(grid, item);
    }
}

/// <summary>
/// A right-click is offered to the open menu first ; the engine handles it only when
/// the menu did not.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
internal static class InventoryGuiOnRightClickItemPatch
{
    static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
    {
        if (!MenuHost.IsOpen) return true;
        return !MenuHost.ShiftClick(grid, item);
    }
}
