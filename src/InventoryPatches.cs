/*
 * Harmony postfixes that wire the add-on into the game's startup. ZNet startup clears machine,
 * link and connection state, then registers server sync. The local player's spawn asks the server
 * for settings. Both ObjectDB setup paths and ZNetScene startup register RedHammer's prefabs, and
 * a requirements check holds back RedHammer's recipe.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace FireKeeper
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix()
        {
            MachineManager.Reset();
            LinkController.Shutdown();
            // State is cleared before ServerSync.Register, so registration starts from empty
            // managers.
            Connections.Clear();
            ServerSync.Register();
        }
    }

    // À l'entrée dans le monde, le joueur local redemande les réglages au serveur.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored, so only the local client sends the request.
            if (__instance == Player.m_localPlayer) ServerSync.RequestFromServer();
        }
    }

    // Prefab registration
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            RedHammer.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyOtherDBPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            // ObjectDB is set up both here and in Awake, so registration runs after either path.
            RedHammer.RegisterInObjectDB(__instance);
        }
    }

    // Prefab registration in the network scene
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            RedHammer.RegisterInZNetScene(__instance);
        }
    }

    // Gate the recipe behind knowing the Surtling core
    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class PlayerHaveRequirementsPatch
    {
        // This hook can only turn a true result into false. Other recipes and results that are
        // already false pass through unchanged.
        private static void Postfix(Player __instance, Recipe recipe, ref bool __result)
        {
            if (__result && RedHammer.IsRecipe(recipe))
            {
                if (!__instance.IsMaterialKnown(RedHammer.UnlockMaterial))
                {
                    __result = false; // hide the recipe
                }
            }
        }
    }
}
