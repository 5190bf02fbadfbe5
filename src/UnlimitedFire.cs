/*
 * Attaches to a managed fire or cooking station, collects its smoke spawners and smoke-named
 * particle objects once, and turns them on or off to follow Settings.LightSmoke. Static lists
 * track every live tracker for ApplyAll and every managed fireplace for the UpdateState prefix
 * below, which clears m_wet. OnDestroy unregisters both.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

/// <summary>Tracks a managed fire or cooking station and switches its smoke on or off.</summary>
internal sealed class UnlimitedFire : MonoBehaviour
{
    private Fireplace _fire;
    /// <summary>
    /// Empty arrays let ApplySmoke run safely before Init has collected anything.
    /// </summary>
    private SmokeSpawner[] _spawners = new SmokeSpawner[0];
    private GameObject[] _smokeParticles = new GameObject[0];
    /// <summary>
    /// -1 matches neither 0 nor 1, so the first ApplySmoke always writes the state.
    /// </summary>
    private int _smokeState = -1;
    private bool _initialized;
    private static readonly HashSet<Fireplace> Managed = new();
    private static readonly List<UnlimitedFire> Loaded = new();

    internal static bool IsManaged(Fireplace fire) => Managed.Contains(fire);

    internal void Init(Fireplace fire) => Init(fire, fire);

    internal void Init(Component root, Fireplace fire)
    {
        if (!_initialized)
        {
            _initialized = true;
            _fire = fire;
            if (fire != null) Managed.Add(fire);
            // The true argument includes inactive children, so smoke that is hidden at this moment
            // is still collected.
            _spawners = root.GetComponentsInChildren<SmokeSpawner>(true);
            var smokeParticles = new List<GameObject>();
            // The match is case-insensitive: an object named "Smoke_Puff" or "firesmoke" is
            // collected.
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                    smokeParticles.Add(ps.gameObject);
            _smokeParticles = smokeParticles.ToArray();
            Loaded.Add(this);
        }
        ApplySmoke();
    }

    private void OnDestroy()
    {
        Loaded.Remove(this);
        if (_fire is not null) Managed.Remove(_fire);
    }

    internal void ApplySmoke()
    {
        var on = Settings.LightSmoke;
        var state = on ? 1 : 0;
        // The early return skips the loops when the setting has not changed since the last call.
        if (state == _smokeState) return;
        _smokeState = state;
        for (var i = 0; i < _spawners.Length; i++)
            if (_spawners[i] != null) _spawners[i].enabled = on;
        for (var i = 0; i < _smokeParticles.Length; i++)
            if (_smokeParticles[i] != null) _smokeParticles[i].SetActive(on);
    }

    /// <summary>Runtime smoke switch: every tracked fire updates instantly.</summary>
    internal static void ApplyAll()
    {
        // Walking backwards lets RemoveAt drop destroyed trackers without skipping the next entry.
        for (var i = Loaded.Count - 1; i >= 0; i--)
        {
            var tracker = Loaded[i];
            if (tracker == null) { Loaded.RemoveAt(i); continue; }
            tracker.ApplySmoke();
        }
    }
}

// A managed fire can never be wet, so the flag is cleared before the vanilla update.
[HarmonyPatch(typeof(Fireplace), "UpdateState")]
internal static class FireplaceUpdateStatePatch
{
    private static readonly AccessTools.FieldRef<Fireplace, bool> WetRef =
        AccessTools.FieldRefAccess<Fireplace, bool>("m_wet");

    private static void Prefix(Fireplace __instance)
    {
        // Stations are never in the managed set, so only fireplaces set up by OnFireplaceStart
        // lose the wet flag.
        if (WetRef(__instance) && UnlimitedFire.IsManaged(__instance))
            WetRef(__instance) = false;
    }
}
