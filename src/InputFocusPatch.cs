/*
 * Mutes the player's controls while MenuHost.IsTyping holds. TakeInput reports false, and the
 * ZInput button readouts report nothing pressed, so text typed into a menu field does not also
 * steer the character.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.UI;

namespace FireKeeper;

/// <summary>
/// Typing into a menu field must not move the character around : the player takes no
/// input while the menu is typing.
/// </summary>
[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerTakeInputPatch
{
    static void Postfix(ref bool __result)
    {
        if (__result && MenuHost.IsTyping) __result = false;
    }
}

/// <summary>
/// The button readouts report nothing pressed while the menu is typing.
/// </summary>
[HarmonyPatch]
internal static class ZInputButtonsPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // Only the string overloads are patched. A result that is already false is never touched.
        yield return AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) });
        yield return AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) });
        yield return AccessTools.Method(typeof(ZInput), "GetButtonUp", new[] { typeof(string) });
    }

    static void Postfix(ref bool __result)
    {
        if (__result && MenuHost.IsTyping) __result = false;
    }
}
