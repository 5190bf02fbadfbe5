/*
 * Decides which player fires, cooking stations and shield generators run on unlimited fuel; the
 * Harmony patches call in when those objects start, wake, or read or write fuel. A player-built
 * fireplace that passes every exclusion gets its fuel flags set, its stored fuel topped up by the
 * owner, an immediate UpdateState call and an UnlimitedFire tracker for smoke. Cooking stations
 * only get the tracker. Each shield's answer is cached per instance until Settings.Version
 * changes.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

/// <summary>
/// The player's fire must never go out: infinite stock, permanent glow and
/// (optionally) a silent smoke.
/// </summary>
internal static class Fires
{
    /// <summary>
    /// Bound once to the private UpdateState, so OnFireplaceStart can run it directly after
    /// changing flags and stored fuel.
    /// </summary>
    private static readonly Action<Fireplace> UpdateStateFn =
        AccessTools.MethodDelegate<Action<Fireplace>>(AccessTools.Method(typeof(Fireplace), "UpdateState"));

    /// <summary>
    /// ComputeShield reads the private view through this to reject clones whose ZDO is already
    /// gone.
    /// </summary>
    private static readonly AccessTools.FieldRef<ShieldGenerator, ZNetView> ShieldView =
        AccessTools.FieldRefAccess<ShieldGenerator, ZNetView>("m_nview");

    /// <summary>
    /// True only for pieces built by a real player (non-zero creator). World-generated
    /// instances share prefab names with player builds and are left alone.
    /// </summary>
    private static bool IsPlayerBuilt(GameObject go, out ZNetView view)
    {
        view = go.GetComponent<ZNetView>();
        if (view == null || view.GetZDO() is null) return false;      // clone already being destroyed
        if (go.GetComponent<Piece>() == null) return false;
        // A missing creator reads as 0, so a piece with no recorded creator counts as not
        // player-built.
        return view.GetZDO().GetLong(ZDOVars.s_creator, defaultValue: 0L) != 0L;
    }

    internal static void OnCookingStationAwake(CookingStation station)
    {
        if (station == null || !station.m_useFuel || station.GetComponent<Piece>() == null) return;
        if (Settings.IsExcluded(Utils.GetPrefabName(station.gameObject))) return;
        var tracker = station.GetComponent<UnlimitedFire>();
        // Reusing an existing tracker keeps a second Awake from stacking components.
        if (tracker == null) tracker = station.gameObject.AddComponent<UnlimitedFire>();
        // With no fireplace passed, the station stays out of UnlimitedFire's managed set, so the
        // wet-clearing prefix never touches it and only its smoke is controlled.
        tracker.Init(station, fire: null);
    }

    /// <summary>Player-built fireplace lights get infinite fuel and no cover check.</summary>
    internal static void OnFireplaceStart(Fireplace fire)
    {
        if (fire == null || !Settings.UnlimitedLights) return;
        if (Settings.IsExcluded(Utils.GetPrefabName(fire.gameObject))) return;
        if (fire.m_fuelItem != null && Settings.IsUnlimitedFuelExcluded(fire.m_fuelItem.gameObject.name))
            return;                                                   // excluded fuel keeps being consumed
        if (!IsPlayerBuilt(fire.gameObject, out var view)) return;    // world prop: leave it alone

        // These flags are set only after every exclusion has passed, so an excluded or world fire
        // keeps its own settings.
        fire.m_infiniteFuel = true;
        fire.m_canTurnOff = true;
        fire.m_disableCoverCheck = true;      // no rain check
        var tracker = fire.GetComponent<UnlimitedFire>();
        if (tracker == null) tracker = fire.gameObject.AddComponent<UnlimitedFire>();
        // Only the owner writes the stored fuel, topped up to the maximum.
        if (fire.m_maxFuel > 0f && view.IsOwner())
        {
            // With m_maxFuel 10 and stored fuel 3, the owner writes 10; with stored fuel 10,
            // nothing is written.
            var zdo = view.GetZDO();
            if (zdo.GetFloat(ZDOVars.s_fuel, defaultValue: 0f) < fire.m_maxFuel)
                zdo.Set(ZDOVars.s_fuel, fire.m_maxFuel);
        }
        UpdateStateFn(fire);
        // A tracker that is already set up only reapplies smoke here and collects nothing again.
        tracker.Init(fire);
    }

    /// <summary>Unlimited station fuel for player-built pieces whose fuel is not excluded.</summary>
    private static bool StationUnlimited(MonoBehaviour station, ItemDrop fuelItem)
    {
        if (!Settings.UnlimitedStations) return false;
        if (station.GetComponent<Piece>() == null) return false;  // scene instance, never a player build
        if (Settings.IsExcluded(Utils.GetPrefabName(station.gameObject))) return false;
        // A null fuel item counts as unlimited; ComputeShield passes null after checking each fuel
        // item itself.
        return fuelItem == null || !Settings.IsUnlimitedFuelExcluded(fuelItem.gameObject.name);
    }

    /// <summary>Shield generator fuel is unlimited; the result is cached per settings version.</summary>
    internal static bool ShieldUnlimited(ShieldGenerator shield)
    {
        if (shield == null) return false;
        var cached = Cache.GetValue(shield, NewCached);
        // A new entry starts at Version -1; with Settings.Version 4 the first call finds a
        // mismatch, computes and stores 4, and every later GetFuel or SetFuel call reuses the
        // value until the version changes.
        if (cached.Version != Settings.Version) { cached.Version = Settings.Version; cached.Value = ComputeShield(shield); }
        return cached.Value;
    }

    private static bool ComputeShield(ShieldGenerator shield)
    {
        var view = ShieldView(shield);
        if (view == null || view.GetZDO() is null) return false;   // a piece clone being destroyed
        // One excluded item turns off unlimited fuel for the whole generator; null entries are
        // skipped, and a null list skips the check.
        if (shield.m_fuelItems is not null)
            foreach (var item in shield.m_fuelItems)
                if (item != null && Settings.IsUnlimitedFuelExcluded(item.gameObject.name))
                    return false;                                  // excluded fuel keeps being consumed
        return StationUnlimited(shield, null);
    }

    /// <summary>
    /// Keys are held weakly, so an entry does not keep a destroyed shield alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Cached> Cache = new();
    private static readonly ConditionalWeakTable<object, Cached>.CreateValueCallback NewCached = _ => new Cached();
    private sealed class Cached { internal bool Value; internal int Version = -1; }
}
