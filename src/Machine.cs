/*
 * Links smelter-like pieces and fuel-fed cooking stations to chests. A Machine component on each
 * piece reads comma-separated input and output chest ids from the piece's Zdo. FeedDose pulls ore,
 * food and fuel from the input chests, and InterceptSpawn diverts finished products into the
 * output chests, holding any overflow as a pending stack. ApplyValues rewrites a smelter's
 * capacity, fuel cap, seconds per product and stacking from settings, lit catalysts and the safe
 * toggle. Tick refreshes links, retries pending output, sets Blocked and burns catalyst time, with
 * stations taking TickOven instead. Changes from any client arrive as FP_Cmd RPCs that only the
 * Zdo owner applies, and static maps resolve a Smelter or CookingStation back to its Machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper
{
    /// <summary>
    /// One instance per attached piece, added as a component on its GameObject; Smelter is set for
    /// smelter-kind pieces and Station for cooking stations, and most members branch on whether
    /// Station is non-null.
    /// </summary>
    internal sealed class Machine : MonoBehaviour
    {
        /// <summary>
        /// Number of catalyst slots; KeyCat holds exactly this many keys, and every slot loop uses
        /// this as its bound.
        /// </summary>
        internal const int Slots = 4;
        /// <summary>
        /// Flat seconds added to each product's bake time while safe mode is on, on top of the
        /// speed-scaled base time.
        /// </summary>
        internal const float SafeExtraSeconds = 2f;

        // Zdo keys. Namespaced "fp_*" so they can't collide with vanilla's own keys.
        private static readonly int KeyIn = "fp_in".GetStableHashCode();
        /// <summary>
        /// fp_in and fp_out hold comma-separated chest ids written by the links command and parsed
        /// by ReadLinks into Inputs and Outputs.
        /// </summary>
        private static readonly int KeyOut = "fp_out".GetStableHashCode();
        /// <summary>
        /// Set by the off command; true blocks the machine in Tick and shows Off in ReadStatus.
        /// </summary>
        private static readonly int KeyOff = "fp_off".GetStableHashCode();
        /// <summary>
        /// Only honoured when HasSmoke; SmokeOff reads it, and while it is set BoostSlots is capped
        /// at the no-smoke budget.
        /// </summary>
        private static readonly int KeyNoSmoke = "fp_nosmoke".GetStableHashCode();
        /// <summary>
        /// Running count of products made, raised by intercepted spawns, counted vanilla spawns and
        /// emptied oven slots; the reset command sets it back to zero.
        /// </summary>
        private static readonly int KeyMade = "fp_made".GetStableHashCode();
        /// <summary>
        /// Prefab name of the pending overflow stack; KeyPendN holds how many of it still wait for
        /// chest room.
        /// </summary>
        private static readonly int KeyPend = "fp_pend".GetStableHashCode();
        private static readonly int KeyPendN = "fp_pendn".GetStableHashCode();
        /// <summary>
        /// Ticks of the first link, written once by the links command; LinkStamp reports
        /// long.MaxValue while it is unset.
        /// </summary>
        private static readonly int KeyStamp = "fp_stamp".GetStableHashCode();
        /// <summary>
        /// Mirror of the last computed full flag, written only when it changes, so ReadStatus on
        /// any client can report OutputFull.
        /// </summary>
        private static readonly int KeyFull = "fp_full".GetStableHashCode();
        /// <summary>
        /// Not namespaced: QueuedOre and CurrentIsNoBonus read the front item of the smelter's ore
        /// queue from this key.
        /// </summary>
        private static readonly int KeyItem0 = "item0".GetStableHashCode();
        /// <summary>
        /// Safe-mode flag; it only takes effect on machines where radiators were found (HasDamage).
        /// </summary>
        private static readonly int KeySafe = "fp_safe".GetStableHashCode();
        // Per-slot remaining catalyst time. One key per slot (not one shared float) so the
        // slots can burn out independently.
        private static readonly int[] KeyCat =
        {
            "fp_c0".GetStableHashCode(), "fp_c1".GetStableHashCode(),
            "fp_c2".GetStableHashCode(), "fp_c3".GetStableHashCode(),
        };

        /// <summary>
        /// Smelter to Machine lookup filled by Attach and cleared in OnDestroy; Of(Smelter) returns
        /// null for pieces never attached.
        /// </summary>
        private static readonly Dictionary<Smelter, Machine> Map = new Dictionary<Smelter, Machine>();

        /// <summary>
        /// Private members of the game's Smelter are reached by name through Harmony accessors and
        /// delegates, built once; each takes the target smelter as its first argument.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> NviewRef =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        internal static readonly AccessTools.FieldRef<Smelter, bool> BlockedSmokeRef =
            AccessTools.FieldRefAccess<Smelter, bool>("m_blockedSmoke");

        /// <summary>
        /// FeedDose uses this to push one ore name onto the smelter queue, always passing false as
        /// the flag.
        /// </summary>
        private static readonly System.Action<Smelter, string, bool> QueueOreFn = AccessTools
            .MethodDelegate<System.Action<Smelter, string, bool>>(AccessTools.Method(typeof(Smelter), "QueueOre"));
        private static readonly System.Func<Smelter, float> GetFuelFn =
            AccessTools.MethodDelegate<System.Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
        private static readonly System.Action<Smelter, float> SetFuelFn =
            AccessTools.MethodDelegate<System.Action<Smelter, float>>(AccessTools.Method(typeof(Smelter), "SetFuel"));
        private static readonly System.Func<Smelter, int> GetQueueSizeFn =
            AccessTools.MethodDelegate<System.Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        /// <summary>
        /// ApplyValues uses the bake-timer pair to rescale a running bake when seconds per product
        /// changes.
        /// </summary>
        private static readonly System.Func<Smelter, float> GetBakeTimerFn =
            AccessTools.MethodDelegate<System.Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetBakeTimer"));
        private static readonly System.Action<Smelter, float> SetBakeTimerFn =
            AccessTools.MethodDelegate<System.Action<Smelter, float>>(AccessTools.Method(typeof(Smelter), "SetBakeTimer"));

        /// <summary>
        /// Returns null both for a null smelter and for one that was never attached.
        /// </summary>
        internal static Machine Of(Smelter smelter)
        {
            return smelter != null && Map.TryGetValue(smelter, out var m) ? m : null;
        }

        /// <summary>
        /// Filled only for the eitr refinery; HasDamage is true when at least one radiator was
        /// found, and that gates Safe.
        /// </summary>
        private Radiator[] _radiators = new Radiator[0];
        internal bool HasDamage => _radiators.Length > 0;
        /// <summary>
        /// -1 means not yet applied, so the first ApplyValues always calls ApplySafe and runs the
        /// full apply.
        /// </summary>
        private int _appliedSafe = -1;

        internal Smelter Smelter;
        internal ZNetView View;
        internal MachineKind Kind;
        internal string Prefab;
        /// <summary>
        /// True for the frigid kiln, for prefabs listed as no-bonus, and for every cooking station;
        /// it keeps capacity and speed multipliers at 1 and disables boosting.
        /// </summary>
        internal bool NoBonusStation;
        /// Machines with a smoke spawner emit smoke. The frigid kiln doesn't.
        internal bool HasSmoke;

        /// <summary>
        /// Input item name to product prefab, compared ordinally; a smelter recipe with no input is
        /// kept apart in _sourcelessProduct.
        /// </summary>
        internal readonly Dictionary<string, GameObject> Conversions = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Parsed from fp_in: nonzero chest ids without repeats, in stored order; TakeInput and
        /// fuel feeding draw from these chests.
        /// </summary>
        internal readonly List<long> Inputs = new List<long>();   // ZDO ids
        internal readonly List<long> Outputs = new List<long>();

        // Vanilla base values, captured at attach.
        private int _baseMaxOre, _baseMaxFuel, _fuelPerProduct;
        /// <summary>
        /// Base seconds per product captured at attach; ApplyValues divides this by the speed, so
        /// repeated applies never compound.
        /// </summary>
        private float _baseSec;
        private bool _baseSpawnStack;
        /// <summary>
        /// Product of a recipe without an input; ProductOf returns it for an empty ore name, and
        /// NextProduct uses it on machines with no input queue. If several recipes lack an input,
        /// the last one wins.
        /// </summary>
        private GameObject _sourcelessProduct;
        /// <summary>
        /// Prefab name of the fuel item, or null when the piece names none; FeedDose skips fuelling
        /// when it is null.
        /// </summary>
        internal string FuelPrefab;

        /// <summary>
        /// Snapshot of the inputs last used by ApplyValues; -1 forces the first call through the
        /// full apply.
        /// </summary>
        private int _appliedVersion = -1, _appliedBoost = -1;
        // Last-read link strings and the state last applied to the smelter.
        private string _rawIn, _rawOut; bool _warm, _appliedLinked, _appliedNoBonus, _secApplied, _radiatorsOff;

        // Catalyst burn tracking — we are the sole writer of fp_c0..3, so burn is local state and
        // the Zdo is only written on slot transitions and a throttled flush.
        private int _catSlot = -1;       // which slot's catalyst is running, -1 = none
        /// <summary>
        /// Accumulated burn is written back to the Zdo at least every 5 seconds, or sooner when it
        /// reaches the slot's stored time.
        /// </summary>
        private const float CatalystFlushSeconds = 5f;
        private float _catSpent;         // seconds burned since the last flush

        // Cooking-station (oven / fire pit) state — read-only mirror of the station's slot Zdo.
        private int[] _slotKeys = new int[0];
        /// <summary>
        /// Hashed per-slot keys built in InitStation; the same slot key holds both the item name as
        /// a string and its cook timer as a float.
        /// </summary>
        private int[] _slotStatusKeys = new int[0];
        /// <summary>
        /// Cook time per item name, stored under both the raw food and its cooked product, so
        /// finished slots can still be looked up.
        /// </summary>
        private readonly Dictionary<string, float> _cookTime = new Dictionary<string, float>(StringComparer.Ordinal);
        private string[] _slotItem = new string[0];
        private int[] _slotStatus = new int[0];
        private float[] _slotTime = new float[0];
        /// <summary>
        /// Frame of the last ReadSlots; the slot caches refresh at most once per frame unless
        /// InvalidateSlots sets this back to -1.
        /// </summary>
        private int _slotFrame = -1;
        private int _slotsUsed;
        private bool _hasRaw;
        /// <summary>
        /// Raw slot with the highest cook fraction, or -1 when there is none.
        /// </summary>
        private int _currentSlot = -1;
        /// <summary>
        /// -1 means not computed; MinCookTime fills it lazily and stores 0 when no recipe has a
        /// positive time.
        /// </summary>
        private float _minCookTime = -1f;
        /// <summary>
        /// Slot status values read from the station Zdo; only raw counts as still cooking, and any
        /// other status is treated as finished.
        /// </summary>
        private const int StatusRaw = 0, StatusDone = 1;
        internal bool Asleep;
        /// <summary>
        /// Time.time after which a sleeping machine needs a check again.
        /// </summary>
        private float _sleepUntil;
        /// <summary>
        /// Recomputed each Tick from the off flag and output room; InterceptSpawn also sets it as
        /// soon as a stack spills.
        /// </summary>
        internal bool Blocked;
        internal bool Registered;
        internal CookingStation Station;               // non-null = cooking station, null = smelter

        /// <summary>
        /// Returns null for a null station or one that has no Machine attached.
        /// </summary>
        internal static Machine Of(CookingStation station) =>
            station != null && StationMap.TryGetValue(station, out var m) ? m : null;
        /// <summary>
        /// Returns null when the smelter's net view or Zdo is not ready or its prefab is excluded.
        /// It reuses an existing component, so a repeat call re-runs Init on the same Machine.
        /// </summary>
        internal static Machine Attach(Smelter smelter)
        {
            var view = NviewRef(smelter);
            if (view == null || view.GetZDO() == null) return null;
            var prefab = Utils.GetPrefabName(smelter.gameObject);
            if (Settings.IsExcluded(prefab)) return null;
            // Of consults Map, so a component added earlier is reused rather than duplicated.
            var m = Of(smelter) ?? smelter.gameObject.AddComponent<Machine>();
            m.Init(smelter, view, prefab);
            Map[smelter] = m;
            return m;
        }

        /// <summary>
        /// Captures the smelter's base values before ApplyValues changes them; every later apply
        /// scales from these.
        /// </summary>
        private void Init(Smelter smelter, ZNetView view, string prefab)
        {
            Smelter = smelter; View = view; Prefab = prefab;
            Kind = KindOf(prefab, smelter);
            NoBonusStation = Kind == MachineKind.FrigidKiln || Settings.IsNoBonus(prefab);
            // Needs both a smoke spawner and a smoke prefab, and the frigid kiln is excluded even
            // when it has both.
            HasSmoke = smelter.m_smokeSpawner != null && smelter.m_smokeSpawner.m_smokePrefab != null && Kind != MachineKind.FrigidKiln;
            _baseMaxOre = smelter.m_maxOre;
            _baseMaxFuel = smelter.m_maxFuel;
            // Clamped to at least 1, so the fuel cap and FuelNeed never multiply by zero.
            _fuelPerProduct = Mathf.Max(1, smelter.m_fuelPerProduct);
            _baseSec = smelter.m_secPerProduct;
            _baseSpawnStack = smelter.m_spawnStack;
            FuelPrefab = smelter.m_fuelItem != null ? smelter.m_fuelItem.gameObject.name : null;

            // Cleared first so a repeated Init does not keep earlier recipes.
            Conversions.Clear();
            foreach (var c in smelter.m_conversion)
            {
                if (c == null || c.m_to == null) continue;
                if (c.m_from == null) { _sourcelessProduct = c.m_to.gameObject; continue; }
                // Keyed by the input GameObject's name; a later recipe with the same input
                // overwrites an earlier one.
                Conversions[c.m_from.gameObject.name] = c.m_to.gameObject;
            }

            // Includes inactive children, so radiators that are disabled at attach time are still
            // found.
            if (Kind == MachineKind.EitrRefinery)
                _radiators = smelter.GetComponentsInChildren<Radiator>(true);

            // The RPC handler is registered first. ReadLinks(true) then parses whatever links the
            // Zdo already holds and notifies MachineManager before Add registers the machine.
            view.Register<string, string>("FP_Cmd", RPC_Cmd);
            ReadLinks(true);
            MachineManager.Add(this);
        }

        /// <summary>
        /// Matches the known prefab names exactly and case-sensitively. An unknown prefab with a
        /// windmill component still counts as a windmill, and everything else becomes Other.
        /// </summary>
        private static MachineKind KindOf(string prefab, Smelter smelter)
        {
            switch (prefab)
            {
                case "smelter": return MachineKind.Smelter;
                case "blastfurnace": return MachineKind.BlastFurnace;
                case "eitrrefinery": return MachineKind.EitrRefinery;
                case "charcoal_kiln": return MachineKind.Kiln;
                case "piece_FrostKiln": return MachineKind.FrigidKiln;
                case "windmill": return MachineKind.Windmill;
                case "piece_spinningwheel": return MachineKind.SpinningWheel;
                default:
                    if (smelter.m_windmill != null) return MachineKind.Windmill;
                    // Regular cooking stations (oven, hearth, fire pit, …) are detected via the
                    // CookingStation registry — not smelters — so this default is rarely hit.
                    return MachineKind.Other;
            }
        }

        /// <summary>
        /// Removes the machine from both lookup maps and the manager, and cancels a link session
        /// that targets this machine.
        /// </summary>
        private void OnDestroy()
        {
            if (Smelter != null) Map.Remove(Smelter);
            if (Station != null) StationMap.Remove(Station);
            MachineManager.Remove(this);
            if (LinkController.Session == this) LinkController.CancelSession(false);
        }

        // ------------------------------------------------------------- link data

        /// <summary>Re-reads the stored link ids; returns true when they changed.</summary>
        internal bool ReadLinks(bool force = false)
        {
            // Without a Zdo nothing is read and the lists keep their last contents.
            var zdo = Zdo;
            if (zdo == null) return false;
            var raw = zdo.GetString(KeyIn, string.Empty);
            var rawOut = zdo.GetString(KeyOut, string.Empty);
            // Compares the raw strings, so an unchanged pair costs no parsing; force reparses even
            // when they are equal.
            if (!force && raw == _rawIn && rawOut == _rawOut) return false;
            _rawIn = raw; _rawOut = rawOut;
            ParseIds(raw, Inputs);
            ParseIds(rawOut, Outputs);
            // Every change notifies the manager and wakes the machine, so NeedsCheck is true
            // again.
            MachineManager.LinksChanged(this);
            Wake();
            return true;
        }

        /// <summary>
        /// Clears the list, then keeps each part that parses as an invariant-culture integer,
        /// skipping zero, unparsable parts and repeats; for example "5,,0,7,5" gives [5, 7].
        /// </summary>
        internal static void ParseIds(string raw, List<long> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var part in raw.Split(','))
            {
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id != 0
                    && !into.Contains(id)) into.Add(id);
            }
        }

        /// <summary>
        /// Inverse of ParseIds: invariant-culture ids joined by commas without spaces, or an empty
        /// string for an empty list.
        /// </summary>
        internal static string JoinIds(List<long> ids)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(ids[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        internal long LinkStamp => Zdo?.GetLong(KeyStamp, long.MaxValue) ?? long.MaxValue;
        internal bool IsOff => Zdo != null && Zdo.GetBool(KeyOff, false);
        /// <summary>
        /// False on any machine without radiators, whatever the stored flag says.
        /// </summary>
        internal bool Safe => HasDamage && Zdo != null && Zdo.GetBool(KeySafe, false);
        internal bool SmokeOff => HasSmoke && Zdo != null && Zdo.GetBool(KeyNoSmoke, false);
        internal long Made => Zdo?.GetLong(KeyMade, 0L) ?? 0L;

        /// <summary>
        /// Needs a smelter or station plus a valid net view; the live-state readers below return
        /// zeros when it fails.
        /// </summary>
        internal bool IsValid => (Smelter != null || Station != null) && View != null && View.IsValid();
        internal bool IsOwner => IsValid && View.IsOwner();
        internal ZDO Zdo => View != null ? View.GetZDO() : null;
        internal bool HasLinks => Inputs.Count > 0 || Outputs.Count > 0;

        // ------------------------------------------------------------- live state

        internal int QueueSize => IsValid ? (Station != null ? OvenSlotsUsed : GetQueueSizeFn(Smelter)) : 0;
        internal float Fuel => IsValid ? (Station != null ? StationGetFuelFn(Station) : GetFuelFn(Smelter)) : 0f;
        /// <summary>
        /// For stations this is the cooked time of the slot nearest completion, so FuelNeed can
        /// treat a station like a smelter.
        /// </summary>
        internal float BakeTimer => IsValid ? (Station != null ? OvenCooked : GetBakeTimerFn(Smelter)) : 0f;
        /// <summary>
        /// Falls back to 1 when neither reference is set, which keeps divisions by it finite.
        /// </summary>
        internal float SecPerProduct => Station != null ? OvenCookTime : (Smelter != null ? Smelter.m_secPerProduct : 1f);
        internal bool IsActive => Station != null ? IsValid && OvenActive : Smelter != null && Smelter.IsActive();
        // Windmill speed swings with wind strength and direction. Zero wind would
        // divide-by-zero — floor it.
        internal float PowerFactor => Smelter != null && Smelter.m_windmill != null
            ? Mathf.Max(0.01f, Smelter.m_windmill.GetPowerOutput()) : 1f;
        /// <summary>
        /// Stations use the slot count captured at attach; smelters read the live field, which
        /// ApplyValues may have multiplied.
        /// </summary>
        internal int MaxOre => Station != null ? _baseMaxOre : (Smelter != null ? Smelter.m_maxOre : 0);
        internal int MaxFuel => Station != null ? _baseMaxFuel : (Smelter != null ? Smelter.m_maxFuel : 0);
        internal int FuelPerProduct => _fuelPerProduct;
        /// <summary>
        /// Based on captured base values, so a piece with a base capacity of 0 stays fuel-only or
        /// input-less whatever the multiplier.
        /// </summary>
        internal bool UsesInput => _baseMaxOre > 0;
        internal bool UsesFuel => _baseMaxFuel > 0;

        /// <summary>Remaining catalyst seconds on one slot, including the unflushed burn on the
        /// slot being credited. This is the truth everything displays.</summary>
        internal float CatalystTime(int slot)
        {
            var zdo = Zdo;
            if (zdo == null) return 0f;
            // Only the burning slot has unflushed seconds to subtract; for example 300 stored with
            // 4 pending reads 296, and the result never drops below 0.
            var v = zdo.GetFloat(KeyCat[slot], 0f);
            return slot == _catSlot ? Mathf.Max(0f, v - _catSpent) : v;
        }

        /// <summary>
        /// Writes the accumulated burn into the running slot and always resets the counter. It must
        /// run before _catSlot changes, or the pending seconds would land on the wrong slot.
        /// </summary>
        private void FlushCatalyst(ZDO zdo)
        {
            if (_catSlot >= 0 && _catSpent > 0f)
                zdo.Set(KeyCat[_catSlot], Mathf.Max(0f, zdo.GetFloat(KeyCat[_catSlot], 0f) - _catSpent));
            _catSpent = 0f;
        }

        internal int ActiveCatalysts
        {
            get
            {
                // Counts slots that still have time left after unflushed burn, and 0 when there is
                // no Zdo.
                if (Zdo == null) return 0;
                var n = 0;
                for (var i = 0; i < Slots; i++) if (CatalystTime(i) > 0f) n++;
                return n;
            }
        }

        /// <summary>The slot whose catalyst burns next, or -1 if none are lit.</summary>
        internal int RunningCatalyst
        {
            get
            {
                if (Zdo == null) return -1;
                // Picks the lit slot with the least time left, so slots burn down one at a time;
                // ties go to the lower index because only a strictly smaller time replaces the
                // best.
                var best = -1; var bestT = float.MaxValue;
                for (var i = 0; i < Slots; i++)
                {
                    var t = CatalystTime(i);
                    if (t > 0f && t < bestT) { bestT = t; best = i; }
                }
                return best;
            }
        }

        /// <summary>
        /// Empty when boosting is impossible, which suppresses refunds in the cat command and
        /// recovery drops on destruction.
        /// </summary>
        internal string CatalystPrefab => CanBoost ? Settings.Catalyst(Kind) : string.Empty;

        internal bool CanBoost
        {
            get
            {
                return Settings.BoostEnabled && !NoBonusStation
                       && !string.IsNullOrEmpty(Settings.Catalyst(Kind));
            }
        }

        /// <summary>How many slots the bonus covers; with smoke off it is capped by the no-smoke budget.</summary>
        internal int BoostSlots
        {
            // For example, with a no-smoke budget of 2 and smoke off, only 2 of the 4 slots count
            // toward the boost and toward free slots in the cat command.
            get { return !CanBoost ? 0 : (SmokeOff ? Mathf.Min(Slots, Settings.NoSmokeMaxBoosts) : Slots); }
        }

        /// <summary>
        /// True when the front queued ore converts into a product listed as no-bonus; ApplyValues
        /// then drops speed to 1 and Tick stops burning catalyst.
        /// </summary>
        internal bool CurrentIsNoBonus
        {
            get
            {
                var zdo = Zdo;
                if (zdo == null || !UsesInput) return false;
                var item = zdo.GetString(KeyItem0, string.Empty);
                return item.Length > 0 && Conversions.TryGetValue(item, out var p)
                       && Settings.IsNoBonusOutput(p.name);
            }
        }

        /// <summary>Live read of the smelter queue's front item, or "" if empty/unloaded.</summary>
        internal string QueuedOre
        {
            get
            {
                // Stations report the item in the slot nearest completion instead of a queue
                // front.
                if (Station != null) return OvenCurrentItem;
                var zdo = Zdo;
                return zdo != null ? zdo.GetString(KeyItem0, string.Empty) : string.Empty;
            }
        }

        /// <summary>Product a queued ore will make (null = not one of this machine's recipes).</summary>
        internal GameObject ProductOf(string ore)
        {
            // An empty name maps to the sourceless product, which may itself be null; an unknown
            // ore gives null.
            if (string.IsNullOrEmpty(ore)) return _sourcelessProduct;
            return Conversions.TryGetValue(ore, out var p) ? p : null;
        }

        /// <summary>Product the current batch will become. A machine without an input queue
        /// yields its sourceless product.</summary>
        internal GameObject NextProduct
        {
            get
            {
                if (Zdo == null) return null;
                return !UsesInput ? _sourcelessProduct : ProductOf(QueuedOre);
            }
        }

        /// <summary>
        /// No-bonus pieces keep a capacity multiplier of 1, and Other shares the metal setting.
        /// </summary>
        private int CapacityMultiplier
        {
            get
            {
                if (NoBonusStation) return 1;
                switch (Kind)
                {
                    case MachineKind.Smelter: case MachineKind.BlastFurnace:
                    case MachineKind.EitrRefinery: case MachineKind.Other:
                        return Settings.MetalCapacity;
                    case MachineKind.Kiln: return Settings.KilnCapacity;
                    case MachineKind.Windmill: return Settings.WindmillCapacity;
                    case MachineKind.SpinningWheel: return Settings.SpinningWheelCapacity;
                    default: return 1;
                }
            }
        }

        /// <summary>
        /// Only the kiln, windmill and spinning wheel have a base speed setting; every other kind
        /// gets 1 before the catalyst multiplier.
        /// </summary>
        private float BaseSpeed
        {
            get
            {
                if (NoBonusStation) return 1f;
                switch (Kind)
                {
                    case MachineKind.Kiln: return Settings.KilnSpeed;
                    case MachineKind.Windmill: return Settings.WindmillSpeed;
                    case MachineKind.SpinningWheel: return Settings.SpinningWheelSpeed;
                    default: return 1f;
                }
            }
        }

        /// <summary>
        /// Cheap to call often: it returns early unless the settings version, boost level, link
        /// state, no-bonus state or safe flag has changed since the last apply.
        /// </summary>
        internal void ApplyValues()
        {
            if (Smelter == null) return;
            var noBonus = CurrentIsNoBonus;
            // No boost before the machine is warm or while the front item is no-bonus; otherwise
            // it is the lit catalyst count capped by BoostSlots, e.g. 3 lit with smoke off and a
            // budget of 2 gives 2.
            var boost = _warm && !noBonus
                ? Mathf.Min(ActiveCatalysts, BoostSlots)
                : 0;
            var linked = Outputs.Count > 0;
            var safe = Safe ? 1 : 0;

            // The safe toggle is applied to the radiators whenever it changes.
            if (safe != _appliedSafe) ApplySafe(safe == 1);

            if (_appliedVersion == Settings.Version && _appliedBoost == boost
                && _appliedLinked == linked && _appliedNoBonus == noBonus && _appliedSafe == safe) return;
            // _appliedSafe is updated only here, after the comparison, so a changed safe flag
            // falls through to the full apply once.
            _appliedSafe = safe;
            _appliedVersion = Settings.Version; _appliedBoost = boost;
            _appliedLinked = linked; _appliedNoBonus = noBonus;

            var mult = CapacityMultiplier;
            // Capacity always scales from the captured base, so applying twice never compounds.
            Smelter.m_maxOre = _baseMaxOre * mult;
            // Ore-fed machines raise the fuel cap to cover a full queue, never below base; e.g.
            // base fuel 20, ore cap 10×3 = 30 and 1 fuel per product gives 30. Fuel-only machines
            // scale base fuel instead.
            if (_baseMaxFuel > 0)
                Smelter.m_maxFuel = _baseMaxOre > 0
                    ? Mathf.Max(_baseMaxFuel, Smelter.m_maxOre * _fuelPerProduct)
                    : _baseMaxFuel * mult;

            var speed = noBonus ? 1f : BaseSpeed * Settings.BoostMultiplier(boost);
            var oldSec = Smelter.m_secPerProduct;
            // Safe mode adds a flat SafeExtraSeconds. Changing m_secPerProduct mid-cook would
            // rescale the timer under vanilla's `m_bakeTimer >= m_secPerProduct` check, so the
            // timer is rescaled to keep the same fraction of a bake done.
            var newSec = _baseSec / Mathf.Max(0.01f, speed) + (safe == 1 ? SafeExtraSeconds : 0f);
            // Speed is floored at 0.01 to keep the division finite; for example a 30 s base at
            // speed 2 in safe mode gives 30/2 + 2 = 17 s.
            Smelter.m_secPerProduct = newSec;
            // Only the owner rescales, only after the first apply, and only on a real change; e.g.
            // a bake 10 s into 20 s that becomes 10 s per product is set to 5 s, still half done.
            if (_secApplied && oldSec > 0.01f && !Mathf.Approximately(oldSec, newSec)
                && View != null && View.IsOwner())
            {
                var timer = GetBakeTimerFn(Smelter);
                if (timer > 0f) SetBakeTimerFn(Smelter, timer * newSec / oldSec);
            }
            _secApplied = true;
            // Linked machines spawn one item at a time; unlinked ones keep vanilla's stacking.
            Smelter.m_spawnStack = !linked && _baseSpawnStack;
        }

        /// <summary>
        /// Turning safe on stops each radiator's coroutines and disables it. Turning it off
        /// re-enables them only if this method disabled them, so radiators that were off for other
        /// reasons stay as they are.
        /// </summary>
        private void ApplySafe(bool safe)
        {
            for (var i = 0; i < _radiators.Length; i++)
            {
                var r = _radiators[i];
                if (r == null) continue;
                if (safe)
                {
                    r.StopAllCoroutines();
                    r.enabled = false;
                }
                else if (_radiatorsOff)
                {
                    r.enabled = true;
                }
            }
            _radiatorsOff = safe;
        }

        internal void OnBeforeUpdate()
        {
            ApplyValues();
        }

        /// <summary>
        /// The first call marks the machine warm and re-applies, so catalyst boosts start counting
        /// from then on; later calls return at once.
        /// </summary>
        internal void OnAfterUpdate()
        {
            if (_warm) return;
            _warm = true;
            ApplyValues();
        }

        // ------------------------------------------------------------- sleep

        internal void Wake() { Asleep = false; }

        /// <summary>Puts an idle machine to sleep; it needs a check again after 15s.</summary>
        internal void Sleep() { Asleep = true; _sleepUntil = Time.time + 15f; }

        /// <summary>True while this idle machine still needs a full Tick.</summary>
        internal bool NeedsCheck => !Asleep || Time.time >= _sleepUntil;

        // ------------------------------------------------------------- tick (our state only)

        internal void Tick(float dt)
        {
            // Links and values are refreshed first, so the block check and catalyst burn below use
            // the current setup.
            ReadLinks();
            ApplyValues();

            var zdo = Zdo;
            var off = zdo.GetBool(KeyOff, false);

            // Stations skip pending output and catalyst burn; TickOven moves their finished food
            // and sets Blocked.
            if (Station != null) { TickOven(zdo, off); return; }

            // A pending spill is retried first, and the count is read again because FlushPending
            // may have stored part or all of it.
            var pendN = zdo.GetInt(KeyPendN, 0);
            if (pendN > 0) FlushPending(zdo, pendN);
            pendN = zdo.GetInt(KeyPendN, 0);

            bool full = false;
            // Anything still pending counts as full, even if the chests now have room for the next
            // product.
            if (pendN > 0) full = true;
            else if (Outputs.Count > 0)
            {
                var product = NextProduct;
                // Otherwise full means the output chests cannot take one more of the next product;
                // a null product never blocks.
                if (product != null) full = !Chests.HasRoom(Outputs, product);
            }

            var wasBlocked = Blocked;
            Blocked = off || full;
            // Wake as soon as a block clears.
            if (wasBlocked && !Blocked) Wake();

            // Burn the lit catalyst down. The ONLY place burn is subtracted from a Zdo is the
            // slot transition here and the throttled flush below, so the count can't drift.
            if (!Blocked && dt > 0f && !CurrentIsNoBonus && Smelter.IsActive())
            {
                // Burn only runs while unblocked, active and not on a no-bonus item, so an idle or
                // blocked machine keeps its catalyst time.
                var run = RunningCatalyst;
                // Switching slots settles the old slot's burn before the new slot starts
                // accumulating.
                if (run != _catSlot)
                {
                    FlushCatalyst(zdo);
                    _catSlot = run;
                }
                if (run >= 0)
                {
                    _catSpent += dt;
                    // For example, a slot with 3 s left flushes after 3 s and then reads 0, so
                    // RunningCatalyst moves on to the next slot on the following tick.
                    if (_catSpent >= CatalystFlushSeconds || _catSpent >= zdo.GetFloat(KeyCat[run], 0f))
                        FlushCatalyst(zdo);
                }
            }

            // Written only on change, so an unchanged flag does not rewrite the Zdo.
            if (zdo.GetBool(KeyFull, false) != full) zdo.Set(KeyFull, full);
        }

        // ------------------------------------------------------------- status (for the overlay)

        internal MachineStatus ReadStatus()
        {
            var zdo = Zdo;
            // Checks run in priority order: unloaded, off, full or pending output, running, and
            // then waiting or no links.
            if (zdo == null || (Smelter == null && Station == null)) return MachineStatus.Unloaded;
            if (zdo.GetBool(KeyOff, false)) return MachineStatus.Off;
            if (zdo.GetBool(KeyFull, false) || zdo.GetInt(KeyPendN, 0) > 0) return MachineStatus.OutputFull;
            if (IsActive) return MachineStatus.Running;
            return HasLinks ? MachineStatus.Waiting : MachineStatus.NoLinks;
        }

        /// <summary>Current / capacity.</summary>
        internal float FillRatio => UsesInput
            ? (MaxOre > 0 ? (float)QueueSize / MaxOre : 1f)
            : (MaxFuel > 0 ? Fuel / MaxFuel : 1f);
        /// <summary>Linked, and has room to take something we hold.</summary>
        internal bool WantsFeed
        {
            get
            {
                // A full or absent input queue still wants feed while at least one whole unit of
                // fuel is missing.
                if (Inputs.Count == 0 || IsOff) return false;
                if (UsesInput && QueueSize < MaxOre) return true;
                return UsesFuel && FuelNeed() >= 1;
            }
        }
        /// <summary>
        /// Returns whole fuel units to add. Fuel-only machines fill to the cap, while ore machines
        /// top up only to what the queued ores need, minus the part of the current batch already
        /// baked.
        /// </summary>
        private int FuelNeed()
        {
            if (!UsesFuel) return 0;
            if (Station != null) return OvenFuelNeed();
            // The 0.001 absorbs float error, so 9.9996 missing still floors to 10.
            if (!UsesInput) return Mathf.FloorToInt(MaxFuel - Fuel + 0.001f);
            var ores = QueueSize;
            // An empty queue needs no fuel, even with a low tank.
            if (ores <= 0) return 0;
            var batch = Mathf.Clamp01(BakeTimer / Mathf.Max(0.01f, SecPerProduct));
            // For example 4 ores, a half-done bake, 1 fuel per product and 1.2 loaded: target is
            // min(cap, 3.5) = 3.5, and the need is ceil(3.5 − 1.2 − 0.01) = 3.
            var target = Mathf.Min(MaxFuel, (ores - batch) * _fuelPerProduct);
            return Mathf.Max(0, Mathf.CeilToInt(target - Fuel - 0.01f));
        }

        /// <summary>One owner feed step: queue one input if there is room, then top the fuel up
        /// by at most one product's worth. Returns whether anything was added.</summary>
        internal bool FeedDose()
        {
            // Only the Zdo owner feeds, and only when input chests are linked.
            if (!IsOwner || Inputs.Count == 0) return false;
            var did = false;
            if (Station != null)
            {
                if (OvenFeedFood()) did = true;
            }
            else if (UsesInput && QueueSize < MaxOre)
            {
                // At most one ore is queued per call.
                var ore = TakeInput();
                if (ore != null) { QueueOreFn(Smelter, ore, false); did = true; }
            }
            if (UsesFuel && FuelPrefab != null)
            {
                // Fuel goes in chunks of at most one product's worth per call, and only the amount
                // Chests.Take returned is added.
                var need = Mathf.Min(FuelNeed(), _fuelPerProduct);
                if (need > 0)
                {
                    var got = Chests.Take(Inputs, FuelPrefab, need);
                    if (got > 0) { if (Station != null) StationSetFuelFn(Station, Fuel + got); else SetFuelFn(Smelter, Fuel + got); did = true; }
                }
            }
            return did;
        }

        /// <summary>
        /// Walks the recipes in dictionary order and returns the first input name it could take one
        /// of from the input chests, or null.
        /// </summary>
        private string TakeInput()
        {
            var isSpinning = Kind == MachineKind.Windmill || Kind == MachineKind.SpinningWheel;
            var ores = QueueSize;
            foreach (var rec in Conversions)
            {
                // a no-bonus input only fills the machine up to its vanilla capacity
                if (ores >= _baseMaxOre && Settings.IsNoBonusOutput(rec.Value.name)) continue;
                // On windmills and spinning wheels, seed items are taken only while the chests
                // hold more than the reserve; with a reserve of 10, a stock of 10 gives none and
                // 11 gives one.
                var seed = isSpinning && Settings.IsSeed(rec.Key);
                if (seed && Chests.Total(Inputs, rec.Key) <= Settings.SeedReserve) continue;
                if (Chests.Take(Inputs, rec.Key, 1, seed) > 0) return rec.Key;
            }
            return null;
        }

        // ------------------------------------------------------------- spawn I/O (owner only)

        /// <summary>Intercept a conversion product. Returns true when claimed (caller skips spawn).</summary>
        internal bool InterceptSpawn(string ore, int stack)
        {
            // Returns false, leaving the spawn to the game, when unlinked, not the owner, or the
            // ore is not one of this machine's recipes.
            if (Outputs.Count == 0 || !IsOwner) return false;
            var product = ProductOf(ore);
            if (product == null) return false;

            var zdo = Zdo;
            // Counted as made before storing, so the tally includes whatever spills.
            zdo.Set(KeyMade, zdo.GetLong(KeyMade, 0L) + stack);

            var stored = Chests.Add(Outputs, product, stack);
            // For example, a stack of 5 with room for 3 spills 2.
            var spill = stack - stored;
            if (spill > 0)
            {
                var pendProduct = zdo.GetString(KeyPend, string.Empty);
                var pendN = zdo.GetInt(KeyPendN, 0);
                // Which product the pended stack is, matters: FlushPending rebuilds it from this name.
                // With a different product already pended, this spill is dropped at the machine instead.
                if (pendN > 0 && pendProduct != product.name) DropAt(product, spill);
                else
                {
                    // The same product already pending, or nothing pending, simply adds to the
                    // count under its name.
                    zdo.Set(KeyPend, product.name);
                    zdo.Set(KeyPendN, pendN + spill, false);
                }
                // Marks the machine blocked at once, so it reads as blocked before the next Tick
                // recomputes the flag.
                Blocked = true;
            }
            return true;
        }

        /// <summary>Account one vanilla-spawned output (non-bonus products and fuel conversions).</summary>
        internal void CountVanillaSpawn(int stack)
        {
            // Non-owners do nothing, so only the owner's count is kept.
            if (!IsOwner) return;
            var zdo = Zdo;
            zdo.Set(KeyMade, zdo.GetLong(KeyMade, 0L) + stack);
        }

        /// <summary>
        /// A name that no longer resolves to an item drops the count; with no outputs left the
        /// stack is dropped on the ground; otherwise whatever the chests take is subtracted and the
        /// rest waits.
        /// </summary>
        private void FlushPending(ZDO zdo, int count)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetString(KeyPend, string.Empty)) : null;
            if (prefab == null) { zdo.Set(KeyPendN, 0, false); return; }
            if (Outputs.Count == 0) { DropAt(prefab, count); zdo.Set(KeyPendN, 0, false); return; }
            var stored = Chests.Add(Outputs, prefab, count);
            // Written only when something was stored; for example 7 pending with room for 4 leaves
            // 3.
            if (stored > 0) zdo.Set(KeyPendN, count - stored, false);
        }

        /// <summary>
        /// Spawns the amount in stacks of at most the item's max stack size, e.g. 120 with a max of
        /// 50 gives 50, 50 and 20. Each stack lands within 0.3 units of the output point, the
        /// station spawn point, or this transform.
        /// </summary>
        private void DropAt(GameObject prefab, int amount)
        {
            if (prefab == null || amount <= 0) return;
            var at = Smelter != null && Smelter.m_outputPoint != null ? Smelter.m_outputPoint
                : (Station != null && Station.m_spawnPoint != null ? Station.m_spawnPoint : transform);
            var comp = prefab.GetComponent<ItemDrop>();
            var maxStack = comp != null ? Mathf.Max(1, comp.m_itemData.m_shared.m_maxStackSize) : 1;
            while (amount > 0)
            {
                var stack = Mathf.Min(maxStack, amount); amount -= stack;
                var go = UnityEngine.Object.Instantiate(prefab, at.position + UnityEngine.Random.insideUnitSphere * 0.3f, at.rotation);
                var drop = go.GetComponent<ItemDrop>();
                // A prefab without ItemDrop still spawns but gets no stack size.
                if (drop == null) continue;
                drop.SetStack(stack);
                ItemDrop.OnCreateNew(drop);
            }
        }

        /// <summary>Owner-only cleanup when a player destroys the machine: reset chests left
        /// without a link, drop the pending spill, and return the catalysts still burning.</summary>
        internal void OnDestroyedByPlayer()
        {
            // Each linked chest is passed to Chests.ResetIfUnlinked together with this machine.
            if (!IsOwner) return;
            for (var i = 0; i < Inputs.Count; i++) Chests.ResetIfUnlinked(Inputs[i], this);
            for (var i = 0; i < Outputs.Count; i++) Chests.ResetIfUnlinked(Outputs[i], this);
            var zdo = Zdo;
            var pendN = zdo.GetInt(KeyPendN, 0);
            if (pendN > 0) DropAt(ObjectDB.instance.GetItemPrefab(zdo.GetString(KeyPend, string.Empty)), pendN);
            zdo.Set(KeyPendN, 0, false);
            // Burn is settled first, so the recovery check sees the true time left.
            FlushCatalyst(zdo);
            // A catalyst with at least RecoverSeconds left on it was not spent -- it goes back.
            var catPrefab = CatalystPrefab;
            var catItem = string.IsNullOrEmpty(catPrefab) || ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(catPrefab);
            var recover = Settings.RecoverSeconds;
            var returned = 0;
            // Every slot is zeroed, and a slot returns a catalyst only if it has at least
            // RecoverSeconds left; with 60 s required, a slot at 45 s is lost.
            for (var i = 0; i < Slots; i++)
            {
                var left = zdo.GetFloat(KeyCat[i], 0f);
                if (left > 0f && left >= recover) returned++;
                zdo.Set(KeyCat[i], 0f);
            }
            if (catItem != null) DropAt(catItem, returned);
        }

        // ------------------------------------------------------------- link RPC

        internal void Send(string cmd, string arg) { if (IsValid) View.InvokeRPC("FP_Cmd", cmd, arg ?? string.Empty); }

        /// <summary>
        /// Any client may send a command, but only the Zdo owner applies it; the machine is woken
        /// after every command.
        /// </summary>
        private void RPC_Cmd(long sender, string cmd, string arg)
        {
            if (!IsOwner) return;
            var zdo = Zdo;
            switch (cmd)
            {
                case "links":
                {
                    // The links argument is "inputs|outputs", and without a bar all of it is
                    // inputs; for example "12,34|56" stores "12,34" and "56".
                    var sep = arg.IndexOf('|');
                    var ins = sep < 0 ? arg : arg.Substring(0, sep);
                    var outs = sep >= 0 ? arg.Substring(sep + 1) : string.Empty;
                    zdo.Set(KeyIn, ins);
                    zdo.Set(KeyOut, outs);
                    // Stamp the FIRST link only.
                    if (zdo.GetLong(KeyStamp, 0L) == 0L) zdo.Set(KeyStamp, DateTime.UtcNow.Ticks);
                    // Forced so Inputs and Outputs are rebuilt and the manager is notified even if
                    // this owner already cached the same strings.
                    ReadLinks(true);
                    break;
                }
                case "off":
                    // Any argument other than "1" turns the machine back on.
                    zdo.Set(KeyOff, arg == "1");
                    Wake();
                    break;
                case "smoke":
                {
                    // Turning smoke off is refused while more catalysts burn than the no-smoke budget allows.
                    var nosmoke = arg == "0";
                    // Turning smoke on, or any change while boosting is disabled, always applies;
                    // turning it off with 3 lit and a budget of 2 is refused without a reply.
                    if (!nosmoke || !Settings.BoostEnabled
                        || ActiveCatalysts <= Settings.NoSmokeMaxBoosts)
                        zdo.Set(KeyNoSmoke, nosmoke);
                    break;
                }
                case "safe":
                    zdo.Set(KeySafe, arg == "1");
                    break;
                case "reset":
                    zdo.Set(KeyMade, 0L);
                    break;
                case "cat":
                {
                    // Add catalyst to free slots; whatever doesn't fit is refunded to the sender.
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var want) || want <= 0) break;
                    var catPrefab = CatalystPrefab;
                    // Free slots are the boost budget minus the lit slots; with 4 slots, 1 lit and
                    // a request for 5, three are filled and 2 are refunded.
                    var free = BoostSlots - ActiveCatalysts;
                    var applied = 0;
                    var dur = Settings.BoostSeconds;
                    for (var i = 0; i < Slots && applied < want && applied < free; i++)
                    {
                        if (CatalystTime(i) > 0f) continue;   // a lit slot keeps its timer
                        if (i == _catSlot) FlushCatalyst(zdo); // settle the unflushed burn first
                        zdo.Set(KeyCat[i], dur);
                        applied++;
                    }
                    var refund = want - applied;
                    // The unused count goes back to the sender as a routed RPC with the catalyst
                    // prefab; with no catalyst prefab nothing is refunded.
                    if (refund > 0 && !string.IsNullOrEmpty(catPrefab) && ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ServerSync.RpcRefund, catPrefab, refund);
                    break;
                }
            }
            Wake();
        }

        /// <summary>
        /// Receives that refund: it adds the items to the local player's inventory, and when that
        /// fails drops them one unit above the player.
        /// </summary>
        internal static void OnRefund(long sender, string prefab, int amount)
        {
            var me = Player.m_localPlayer;
            if (me == null || ObjectDB.instance == null || amount <= 0) return;
            var prefabObj = ObjectDB.instance.GetItemPrefab(prefab);
            if (prefabObj == null) return;
            if (!me.GetInventory().AddItem(prefabObj, amount))
            {
                var comp = prefabObj.GetComponent<ItemDrop>();
                if (comp != null) ItemDrop.DropItem(comp.m_itemData.Clone(), amount, me.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Falls back to the prefab name when neither reference is set, and localizes only when a
        /// localization instance exists.
        /// </summary>
        internal string DisplayName
        {
            get
            {
                var raw = Smelter != null ? Smelter.m_name : (Station != null ? Station.m_name : Prefab);
                return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
            }
        }

        // =========================================================== cooking stations (ovens)

        private static readonly Dictionary<CookingStation, Machine> StationMap = new Dictionary<CookingStation, Machine>();

        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> StationViewRef =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        /// <summary>
        /// Calls the station's add-item handler directly with sender 0, so the station places the
        /// item and starts its cook timer itself.
        /// </summary>
        private static readonly System.Action<CookingStation, long, string, bool> StationAddItemFn = AccessTools
            .MethodDelegate<System.Action<CookingStation, long, string, bool>>(
                AccessTools.Method(typeof(CookingStation), "RPC_AddItem"));
        private static readonly System.Func<CookingStation, float> StationGetFuelFn = AccessTools
            .MethodDelegate<System.Func<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "GetFuel"));
        private static readonly System.Action<CookingStation, float> StationSetFuelFn = AccessTools
            .MethodDelegate<System.Action<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "SetFuel"));

        /// <summary>Attach to a regular cooking station (not a smelter). One Machine per station.</summary>
        internal static Machine Attach(CookingStation station)
        {
            if (station == null || !station.m_useFuel) return null; // not fuel-fed
            var view = StationViewRef(station);
            // Same readiness and exclusion checks as the smelter Attach; stations are stored in
            // StationMap instead of Map.
            if (view == null || view.GetZDO() == null) return null;
            var prefab = Utils.GetPrefabName(station.gameObject);
            if (Settings.IsExcluded(prefab)) return null;
            var m = Of(station) ?? station.gameObject.AddComponent<Machine>();
            m.InitStation(station, view, prefab);
            StationMap[station] = m;
            return m;
        }

        private void InitStation(CookingStation station, ZNetView view, string prefab)
        {
            Station = station; View = view; Prefab = prefab;
            Kind = MachineKind.Oven;     // cooking stations count as ovens
            NoBonusStation = true;       // speed/capacity are vanilla
            HasSmoke = false;            // no smoke toggle on stations

            // A station without a slot array gets zero slots and therefore no input capacity.
            var slotCount = station.m_slots != null ? station.m_slots.Length : 0;
            _slotKeys = new int[slotCount];
            _slotStatusKeys = new int[slotCount];
            for (var i = 0; i < slotCount; i++)
            {
                _slotKeys[i] = ("slot" + i).GetStableHashCode();
                _slotStatusKeys[i] = ("slotstatus" + i).GetStableHashCode();
            }

            _baseMaxOre = slotCount;             // "input capacity" = number of cooking slots
            _baseMaxFuel = station.m_maxFuel;
            // One fuel unit per product on stations, so FeedDose adds at most one fuel per call.
            _fuelPerProduct = 1;
            FuelPrefab = station.m_fuelItem != null ? station.m_fuelItem.gameObject.name : null;

            Conversions.Clear();
            _cookTime.Clear();
            foreach (var c in station.m_conversion)
            {
                // Unlike smelters, recipes without an input are skipped, so stations have no
                // sourceless product.
                if (c == null || c.m_from == null || c.m_to == null) continue;
                Conversions[c.m_from.gameObject.name] = c.m_to.gameObject;
                _cookTime[c.m_from.gameObject.name] = c.m_cookTime;
                _cookTime[c.m_to.gameObject.name] = c.m_cookTime;
            }

            view.Register<string, string>("FP_Cmd", RPC_Cmd);
            ReadLinks(true);
            MachineManager.Add(this);
        }

        private void InvalidateSlots() { _slotFrame = -1; }

        /// <summary>
        /// Refreshes the per-slot caches at most once per frame. An empty item marks a free slot,
        /// and among raw slots with a known cook time the one with the highest timer-to-cook-time
        /// fraction becomes current.
        /// </summary>
        private void ReadSlots()
        {
            if (_slotFrame == Time.frameCount) return;
            _slotFrame = Time.frameCount;
            var count = _slotKeys.Length;
            // The arrays are reallocated only when the slot count differs.
            if (_slotItem.Length != count)
            {
                _slotItem = new string[count];
                _slotStatus = new int[count];
                _slotTime = new float[count];
            }
            _slotsUsed = 0; _hasRaw = false; _currentSlot = -1;
            var bestFrac = -1f;
            var zdo = Zdo;
            for (var i = 0; i < count; i++)
            {
                var item = zdo != null ? zdo.GetString(_slotKeys[i], string.Empty) : string.Empty;
                _slotItem[i] = item;
                _slotStatus[i] = zdo != null ? zdo.GetInt(_slotStatusKeys[i], StatusRaw) : StatusRaw;
                _slotTime[i] = zdo != null ? zdo.GetFloat(_slotKeys[i], 0f) : 0f;
                if (item.Length == 0) continue;
                _slotsUsed++;
                if (_slotStatus[i] != StatusRaw) continue;
                _hasRaw = true;
                if (!_cookTime.TryGetValue(item, out var ct) || ct <= 0f) continue;
                // For example, a slot at 12 of 20 s (0.6) beats one at 5 of 10 s (0.5).
                var frac = _slotTime[i] / ct;
                if (frac > bestFrac) { bestFrac = frac; _currentSlot = i; }
            }
        }

        private int OvenSlotsUsed { get { ReadSlots(); return _slotsUsed; } }
        private bool OvenHasRaw { get { ReadSlots(); return _hasRaw; } }
        /// <summary>Item in the slot nearest completion (drives the displayed cook speed).</summary>
        private string OvenCurrentItem { get { ReadSlots(); return _currentSlot < 0 ? string.Empty : _slotItem[_currentSlot]; } }
        /// <summary>Cook time of the current item, or 1 when there is none.</summary>
        private float OvenCookTime => _cookTime.TryGetValue(OvenCurrentItem, out var ct) ? Mathf.Max(0.01f, ct) : 1f;
        /// <summary>Bake timer of the current item, clamped to its cook time.</summary>
        private float OvenCooked { get { ReadSlots(); return _currentSlot < 0 ? 0f : Mathf.Min(_slotTime[_currentSlot], OvenCookTime); } }
        private bool OvenActive => OvenHasRaw && (!Station.m_useFuel || Fuel > 0f);
        /// <summary>
        /// Stations fill to the fuel cap, but only while raw food is loaded.
        /// </summary>
        private int OvenFuelNeed() => !OvenHasRaw ? 0 : Mathf.FloorToInt(MaxFuel - Fuel + 0.001f);

        /// <summary>Seconds this station could keep cooking from the given stock: the remaining
        /// time of the loaded food plus the chest food at the average cook time, spread over the
        /// slots and capped by the fuel.</summary>
        internal float OvenAutonomy(int foodInChests, int fuelInChests)
        {
            var load = 0f;
            ReadSlots();
            // Adds the remaining time of each raw slot; a 20 s cook with 12 s done adds 8.
            for (var i = 0; i < _slotItem.Length; i++)
                if (_slotItem[i].Length > 0 && _slotStatus[i] == StatusRaw && _cookTime.TryGetValue(_slotItem[i], out var ct))
                    load += Mathf.Max(0f, ct - _slotTime[i]);
            var avg = 0f;
            var n = 0;
            // Chest food is valued at the plain average cook time over the recipe inputs.
            foreach (var rec in Conversions)
                if (_cookTime.TryGetValue(rec.Key, out var ct)) { avg += ct; n++; }
            if (n > 0) load += foodInChests * (avg / n);
            // The total is spread over the slots since they cook in parallel; 8 s loaded plus 4
            // chest items at 20 s on 4 slots gives 88/4 = 22 s.
            var food = load / Mathf.Max(1, _slotKeys.Length);
            if (!Station.m_useFuel || Station.m_secPerFuel <= 0) return food;
            // The fuel cap applies only on fuel-using stations; 2 loaded plus 3 in chests at 5 s
            // per fuel allows 25 s.
            return Mathf.Min(food, (Fuel + fuelInChests) * Station.m_secPerFuel);
        }

        private bool OvenFeedFood()
        {
            // A station with every slot occupied takes nothing.
            if (OvenSlotsUsed >= _slotKeys.Length) return false;
            var item = TakeInput();
            if (item == null) return false;
            var before = OvenSlotsUsed;
            // Add through vanilla — it places the item, starts the cook timer and fires the
            // networked VFX. The chest is already drained; if the station refused the item
            // (wrong food type) the pull is handed back so nothing disappears.
            StationAddItemFn(Station, 0L, item, false);
            // Invalidated so the count below sees the added item within the same frame.
            InvalidateSlots();
            if (OvenSlotsUsed > before) return true;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // If the input chests cannot take the item back, it is dropped at the station.
            if (prefab != null && Chests.Add(Inputs, prefab, 1) == 0) DropAt(prefab, 1);
            return false;
        }
        /// <summary>
        /// Moves each finished item to the outputs one at a time and clears its slot; returns true
        /// when a finished item found no room.
        /// </summary>
        private bool OvenEmpty(ZDO zdo)
        {
            if (Outputs.Count == 0 || ObjectDB.instance == null) return false;
            ReadSlots();
            var any = false;
            var emptied = false;
            for (var i = 0; i < _slotItem.Length; i++)
            {
                var item = _slotItem[i];
                if (item.Length == 0 || _slotStatus[i] == StatusRaw) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab == null) continue;
                if (Chests.Add(Outputs, prefab, 1) != 1) { any = true; continue; }
                // Clear the slot and update its visual for everyone.
                zdo.Set(_slotKeys[i], string.Empty);
                zdo.Set(_slotKeys[i], 0f);
                zdo.Set(_slotStatusKeys[i], StatusRaw, false);
                // The per-slot flag at s_cheatedQueued offset by the slot index is reset along
                // with the slot.
                zdo.Set(ZDOVars.s_cheatedQueued + i, false);
                View.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", new object[] { i, string.Empty });
                // Each emptied slot counts as one product made.
                zdo.Set(KeyMade, zdo.GetLong(KeyMade, 0L) + 1L);
                emptied = true;
            }
            if (emptied) InvalidateSlots();
            return any;   // true when a finished item found no room in the outputs
        }

        /// <summary>Shortest cook time among this station's recipes (seconds, ≤0 = none).</summary>
        private float MinCookTime
        {
            get
            {
                // Computed once on first use and cached, since the cook times are filled only at
                // InitStation.
                if (_minCookTime < 0f)
                {
                    _minCookTime = float.MaxValue;
                    foreach (var ct in _cookTime.Values)
                        if (ct > 0f && ct < _minCookTime) _minCookTime = ct;
                    if (_minCookTime == float.MaxValue) _minCookTime = 0f;
                }
                return _minCookTime;
            }
        }

        /// <summary>On a linked station that can overcook, caps one cooking step at the
        /// shortest recipe's cook time.</summary>
        internal float LimitCatchUp(float dt)
        {
            // Unlinked stations and stations that cannot overcook pass dt through unchanged.
            if (!HasLinks || !Station.m_canOvercookItems) return dt;
            var min = MinCookTime;
            // With recipes of 25 and 40 s, a 60 s step is cut to 25 s; a step at or under the
            // minimum passes through.
            return min > 0f && dt > min ? min : dt;
        }

        /// <summary>On a linked station that can overcook, clamps the timers of done items back
        /// to their cook time.</summary>
        internal void OvenBeforeCooking()
        {
            // Owner only. It reads fresh slots, then pulls each finished item's timer back to its
            // cook time, so an item at 27 s of a 25 s cook is set to 25.
            if (!HasLinks || !Station.m_canOvercookItems || !IsOwner) return;
            InvalidateSlots();
            ReadSlots();
            var zdo = Zdo;
            for (var i = 0; i < _slotItem.Length; i++)
                if (_slotItem[i].Length > 0 && _slotStatus[i] == StatusDone
                    && _cookTime.TryGetValue(_slotItem[i], out var ct) && _slotTime[i] > ct)
                {
                    zdo.Set(_slotKeys[i], ct);
                    InvalidateSlots();
                }
        }

        /// <summary>Station version of the blocker logic: finished items go to the outputs,
        /// and the station is blocked while it is off or its outputs are full.</summary>
        private void TickOven(ZDO zdo, bool off)
        {
            // Emptying runs first, and its no-room result becomes the full flag.
            var full = OvenEmpty(zdo);
            var wasBlocked = Blocked;
            Blocked = off || full;
            if (wasBlocked && !Blocked) Wake();
            if (zdo.GetBool(KeyFull, false) != full) zdo.Set(KeyFull, full);
        }
    }

    /// <summary>
    /// Overlay states, listed in the order ReadStatus checks them.
    /// </summary>
    internal enum MachineStatus { Unloaded, Off, OutputFull, Running, Waiting, NoLinks }

    /// <summary>
    /// Oven covers every cooking station; Other is any smelter whose prefab is unknown and has no
    /// windmill.
    /// </summary>
    internal enum MachineKind { Smelter, Kiln, BlastFurnace, EitrRefinery, FrigidKiln, Windmill, SpinningWheel, Oven, Other }
}
