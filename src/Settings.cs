/*
 * Resolves every effective setting the add-on reads. A value pushed by the server wins when one is
 * present; otherwise the local config entry is used. Watch collects the entries whose section
 * starts with "Server" into Synced and hooks config edits to Changed, which bumps Version and
 * reapplies unlimited fire. The comma-separated list settings are parsed lazily by Refresh into
 * arrays and sets, keyed on Version, so each change causes one re-parse at the next lookup.
 * Serialize and ApplyServer share one wire format: a "section|key=value" line per synced entry,
 * matched back by section and key and converted with the entry's own type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace FireKeeper
{
    /// <summary>
    /// Boost math + the server-authoritative config override. Effective values are either the
    /// local BepInEx settings or a snapshot the server sent (and which wins while connected).
    /// </summary>
    internal static class Settings
    {
        /// <summary>Bumped whenever an effective value may have changed (config file, server).
        /// The parsed lists are cached against it and re-parsed only when it moves.</summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Filled by Watch. Serialize and ApplyServer both walk this list, so only entries in it
        /// can be sent or overridden.
        /// </summary>
        private static readonly List<ConfigEntryBase> Synced = new List<ConfigEntryBase>();
        /// <summary>
        /// Server-sent values keyed by the local entry, stored boxed. It is empty when no server
        /// snapshot is active or after ClearServer.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> Overrides =
            new Dictionary<ConfigEntryBase, object>();

        /// <summary>
        /// Each call appends the server entries to Synced again and subscribes another handler, so
        /// this is meant to run once at startup.
        /// </summary>
        internal static void Watch(FireKeeperPlugin plugin)
        {
            foreach (ConfigDefinition def in plugin.Config.Keys)
                // Only the server sections are synced to clients.
                if (def.Section.StartsWith("Server", StringComparison.Ordinal))
                    Synced.Add(plugin.Config[def]);

            // Any local edit, synced or not, bumps Version. The direct call then applies unlimited
            // fire for the starting values.
            plugin.Config.SettingChanged += (o, a) => Changed();
            Changed();
        }

        /// <summary>Marks the settings as changed and reapplies unlimited fire.</summary>
        internal static void Changed()
        {
            Version++;
            UnlimitedFire.ApplyAll();
        }

        /// <summary>Effective value of a setting: server-forced while connected, else local.</summary>
        private static T Get<T>(ConfigEntry<T> entry)
        {
            // The Count check skips the lookup when nothing is overridden. An override whose boxed
            // type is not T is ignored, and the local value is returned.
            if (Overrides.Count > 0 && Overrides.TryGetValue(entry, out object o) && o is T t)
                return t;
            return entry.Value;
        }

        internal static int MetalCapacity        => Get(FireKeeperPlugin.MetalCapacity);
        internal static int KilnCapacity         => Get(FireKeeperPlugin.KilnCapacity);
        internal static int WindmillCapacity     => Get(FireKeeperPlugin.WindmillCapacity);
        internal static int SpinningWheelCapacity => Get(FireKeeperPlugin.SpinningWheelCapacity);
        internal static float KilnSpeed          => Get(FireKeeperPlugin.KilnSpeed);
        internal static float WindmillSpeed      => Get(FireKeeperPlugin.WindmillSpeed);
        internal static float SpinningWheelSpeed => Get(FireKeeperPlugin.SpinningWheelSpeed);
        internal static float WindmillMinPower   => Get(FireKeeperPlugin.WindmillMinPower);
        internal static bool BoostEnabled        => Get(FireKeeperPlugin.BoostEnabled);
        /// <summary>
        /// Converts minutes to seconds with a floor of one minute: 0.5 minutes gives 30 s, raised
        /// to 60 s, while 3 minutes gives 180 s. RecoverSeconds below has no such floor.
        /// </summary>
        internal static float BoostSeconds       => Mathf.Max(60f, Get(FireKeeperPlugin.BoostMinutes) * 60f);
        internal static float RecoverSeconds     => Get(FireKeeperPlugin.RecoverMinutes) * 60f;
        /// <summary>
        /// Clamped to 0..4, the same length as the multiplier list.
        /// </summary>
        internal static int NoSmokeMaxBoosts     => Mathf.Clamp(Get(FireKeeperPlugin.NoSmokeMaxBoosts), 0, 4);
        internal static int SeedReserve          => Get(FireKeeperPlugin.SeedReserve);
        internal static bool UnlimitedLights     => Get(FireKeeperPlugin.UnlimitedLights);
        internal static bool UnlimitedStations   => Get(FireKeeperPlugin.UnlimitedStations);
        internal static bool LightSmoke          => Get(FireKeeperPlugin.LightSmoke);

        /// <summary>
        /// Returns the catalyst item name set for that machine kind. Kinds without a catalyst
        /// setting get an empty string.
        /// </summary>
        internal static string Catalyst(MachineKind kind)
        {
            switch (kind)
            {
                case MachineKind.Smelter:      return Get(FireKeeperPlugin.CatalystSmelter);
                case MachineKind.Kiln:         return Get(FireKeeperPlugin.CatalystKiln);
                case MachineKind.BlastFurnace: return Get(FireKeeperPlugin.CatalystBlastFurnace);
                case MachineKind.EitrRefinery: return Get(FireKeeperPlugin.CatalystEitrRefinery);
                case MachineKind.Windmill:     return Get(FireKeeperPlugin.CatalystWindmill);
                case MachineKind.SpinningWheel: return Get(FireKeeperPlugin.CatalystSpinningWheel);
                default: return string.Empty;
            }
        }

        /// <summary>Speed multiplier for the N-th consecutive boost (N = 1..4), from the list.</summary>
        internal static float BoostMultiplier(int count)
        {
            // Count 1 reads the first entry, and counts past the list length reuse the last one.
            // With the defaults, count 2 gives 2 and count 7 gives 3. Zero or negative counts mean
            // no boost, so they return 1.
            Refresh();
            if (count <= 0) return 1f;
            return _multipliers[Mathf.Min(count, _multipliers.Length) - 1];
        }

        internal static bool IsExcluded(string prefab)
        {
            Refresh();
            // Exact name match, but case-insensitive because the set is built with
            // OrdinalIgnoreCase.
            return _excluded.Contains(prefab);
        }

        /// <summary>Machines that get no bonus.</summary>
        internal static bool IsNoBonus(string prefab)
        {
            Refresh();
            return _noBonus.Contains(prefab);
        }

        /// <summary>
        /// Items that gain no speed from a boost, by name substring.
        /// </summary>
        internal static bool IsNoBonusOutput(string prefab)
        {
            // Unlike IsNoBonus this matches by substring, case-insensitively, so one token covers
            // every prefab whose name contains it.
            Refresh();
            return ContainsAny(prefab, _noBonusOutputs);
        }

        /// <summary>Fuel kept out of unlimited lighting, by name substring.</summary>
        internal static bool IsUnlimitedFuelExcluded(string fuelPrefab)
        {
            Refresh();
            return ContainsAny(fuelPrefab, _noUnlimited);
        }

        /// <summary>
        /// A null or empty value never matches. Split never yields empty tokens, so no token
        /// matches everything.
        /// </summary>
        private static bool ContainsAny(string value, string[] tokens)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < tokens.Length; i++)
                if (value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Items counted as seeds, by exact name.</summary>
        internal static bool IsSeed(string prefab)
        {
            // Unlike the other sets, this one is case-sensitive because it uses Ordinal
            // comparison.
            Refresh();
            return _seeds.Contains(prefab);
        }

        /// <summary>
        /// Version starts at 0 and only grows, so -1 never equals it and the first lookup always
        /// parses.
        /// </summary>
        private static int _cacheVersion = -1;
        private static float[] _multipliers = { 1.5f, 2f, 2.5f, 3f };
        private static HashSet<string> _excluded = new HashSet<string>();
        private static HashSet<string> _noBonus = new HashSet<string>();
        private static string[] _noBonusOutputs = new string[0];
        private static string[] _noUnlimited = new string[0];
        private static HashSet<string> _seeds = new HashSet<string>();

        /// <summary>Re-parse the string lists only when the settings actually changed.</summary>
        private static void Refresh()
        {
            // Every lookup calls Refresh, so this early exit keeps the parsing to once per Version
            // change.
            if (_cacheVersion == Version) return;
            _cacheVersion = Version;

            var mults = new List<float>();
            // Invariant culture makes "1.5" parse the same on every machine. Zero, negative and
            // unparsable parts are skipped, and at most four values are kept.
            foreach (string part in Split(Get(FireKeeperPlugin.BoostMultipliers)))
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0f)
                {
                    mults.Add(v);
                    if (mults.Count == 4) break;
                }
            float[] defaults = { 1.5f, 2f, 2.5f, 3f };
            while (mults.Count < 4) mults.Add(defaults[mults.Count]);
            _multipliers = mults.ToArray();

            _excluded = new HashSet<string>(Split(Get(FireKeeperPlugin.ExcludedPrefabs)), StringComparer.OrdinalIgnoreCase);
            _noBonus = new HashSet<string>(Split(Get(FireKeeperPlugin.NoBonusPrefabs)), StringComparer.OrdinalIgnoreCase);
            _noBonusOutputs = Split(Get(FireKeeperPlugin.NoBonusOutputs)).ToArray();
            _noUnlimited = Split(Get(FireKeeperPlugin.UnlimitedFuelExclusions)).ToArray();
            // Seeds are matched by exact, case-sensitive name, unlike the other two sets.
            _seeds = new HashSet<string>(Split(Get(FireKeeperPlugin.SeedItems)), StringComparer.Ordinal);
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones: " a, ,b " gives [a, b]. Null or
        /// empty input gives an empty list.
        /// </summary>
        private static List<string> Split(string value)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(value)) return list;
            foreach (string part in value.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) list.Add(trimmed);
            }
            return list;
        }

        // ---------------------------------------------------------------- server sync wire format

        /// <summary>"section|key=serialized-value" lines for every synced setting. Serialized values
        /// are single-line: multi-line string values get their newlines flattened.</summary>
        internal static string Serialize()
        {
            var sb = new StringBuilder();
            // Newlines inside a value become spaces because the receiver splits the payload on
            // '\n'. A multi-line value would otherwise break into separate, unparsable lines.
            foreach (ConfigEntryBase e in Synced)
                sb.Append(e.Definition.Section).Append('|').Append(e.Definition.Key)
                    .Append('=').Append(e.GetSerializedValue().Replace("\n", " ")).Append('\n');
            return sb.ToString();
        }

        /// <summary>Replace the server overrides with a payload from the server (empty = clear).</summary>
        internal static void ApplyServer(string payload)
        {
            // Old overrides are dropped first, so any setting missing from the payload falls back
            // to its local value.
            Overrides.Clear();
            if (!string.IsNullOrEmpty(payload))
                foreach (string line in payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int bar = line.IndexOf('|');
                    int eq = line.IndexOf('=');
                    // A line needs a non-empty section before the first '|' and an '=' after it,
                    // or it is skipped. For example, "A|B=2" splits into section A, key B and raw
                    // text 2.
                    if (bar <= 0 || eq <= bar) continue;
                    string section = line.Substring(0, bar);
                    string key = line.Substring(bar + 1, eq - bar - 1);
                    // Only the first '=' separates key from value, so the value itself may contain
                    // '='.
                    string raw = line.Substring(eq + 1);
                    foreach (ConfigEntryBase e in Synced)
                    {
                        if (e.Definition.Section != section || e.Definition.Key != key) continue;
                        try
                        {
                            // Converting with the local entry's SettingType makes the stored
                            // object fit Get<T>. On a conversion failure the warning is logged and
                            // that setting keeps its local value.
                            Overrides[e] = TomlTypeConverter.ConvertToValue(raw, e.SettingType);
                        }
                        catch (Exception ex)
                        {
                            FireKeeperPlugin.Log.LogWarning("Réglage serveur ignoré (" + key + ") : " + ex.Message);
                        }
                        // Stops at the first entry with this section and key.
                        break;
                    }
                }
            // Runs even for an empty payload, so clearing the overrides here still bumps Version.
            Changed();
        }

        internal static void ClearServer()
        {
            // Nothing to drop means no Version bump, which avoids a needless re-parse and fire
            // reapply.
            if (Overrides.Count == 0) return;
            Overrides.Clear();
            Changed();
        }
    }
}
