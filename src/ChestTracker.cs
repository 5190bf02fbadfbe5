/*
 * A component attached to each container. It gives the container a position-based Id, registers it
 * with Chests, and keeps a lazily rebuilt per-prefab item count that machine code reads. Inventory
 * changes mark the count dirty and notify MachineManager. Accepts limits insertion to what reading
 * machines consume, using a filter cached against MachineManager.IndexVersion. Name and colour
 * live on the chest's network object, are written only by its owner through FP_ChestSet, and are
 * then redrawn by RefreshTint. CanModify and RPC_Claim move ownership to the player whose machines
 * need to change the contents. Init must run before anything else.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper
{
    // Counts a chest's inventory for the machines that draw from and put
    // into it, and carries the chest's name and colour.
    internal sealed class ChestTracker : MonoBehaviour
    {
        internal const string KeyName = "fp_name";
        internal const string KeyColor = "fp_color";
        /// <summary>
        /// Static, so it is shared by all chests: at most one filter message a second in total.
        /// </summary>
        private static float _nextFilterMessage;

        private Inventory _inventory;
        private HashSet<string> _filter;
        /// <summary>
        /// The machine index version that _filter was built for.
        /// </summary>
        private int _filterVersion = -1;
        /// <summary>
        /// Bound once through reflection. Sync calls it to reread the contents from the saved data.
        /// </summary>
        private static readonly Func<Container, bool> LoadFn =
            AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
        internal Container Container;
        internal ZNetView View;
        /// <summary>
        /// Built from the prefab name's stable hash and the position. Machines refer to chests by
        /// this value in their Inputs.
        /// </summary>
        internal long Id;
        internal Piece Piece;
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Starts true so the first read counts the inventory.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Earliest time of the next ownership request. Requests are spaced two seconds apart.
        /// </summary>
        private float _nextClaim;
        /// <summary>
        /// The owner's last successful CanModify. Starting at -100 lets the first claim from
        /// another player through at once.
        /// </summary>
        private float _lastLocalUse = -100f;
        internal Renderer[] TintRenderers;
        internal Material[][] OriginalMaterials;
        internal bool HasWood;
        /// <summary>
        /// Stored colours are clamped to -1..15, so this start value makes the first RefreshTint
        /// always apply.
        /// </summary>
        private int _shownColor = int.MinValue;

        internal ZDO Zdo { get { return View != null ? View.GetZDO() : null; } }

        internal bool IsValid
        {
            get { return Container != null && View != null && View.IsValid(); }
        }

        internal Inventory Inventory { get { return _inventory; } }

        internal void Init(Container container, ZNetView view)
        {
            Container = container;
            View = view;
            Piece = container.GetComponent<Piece>();
            Id = Chests.ComputeId(Utils.GetPrefabName(container.gameObject).GetStableHashCode(),
                container.transform.position);
            Inventory inv = container.GetInventory();
            _inventory = inv;
            // Without an inventory no change events arrive, and Count always returns 0.
            if (inv != null) inv.m_onChanged += OnChanged;
            view.Register("FP_Claim", RPC_Claim);
            view.Register<string, string>("FP_ChestSet", RPC_Set);
            Chests.Register(this);
            RefreshTint();
        }

        private void OnDestroy()
        {
            Chests.Unregister(this);
        }

        private void OnChanged()
        {
            _dirty = true;
            // MachineManager is told at once, while the recount waits for the next read.
            MachineManager.ChestChanged(Id);
        }

        // What the chest holds, counted again after it changed.
        internal int Count(string prefab)
        {
            if (_dirty) Rebuild();
            int n;
            return _counts.TryGetValue(prefab, out n) ? n : 0;
        }

        internal Dictionary<string, int> Counts
        {
            get { if (_dirty) Rebuild(); return _counts; }
        }

        /// <summary>
        /// Sums stacks by drop prefab name, so stacks of 20 and 50 of one item count as 70. Items
        /// without a drop prefab are skipped.
        /// </summary>
        private void Rebuild()
        {
            // Cleared first, so a missing inventory leaves an empty count that is no longer dirty.
            _dirty = false;
            _counts.Clear();
            Inventory inv = Inventory;
            if (inv == null) return;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it == null || it.m_dropPrefab == null) continue;
                string k = it.m_dropPrefab.name;
                int old;
                _counts.TryGetValue(k, out old);
                _counts[k] = old + it.m_stack;
            }
        }

        // Rebuilt only when the machine index changes - Accepts is
        // called on every hover and must not search the machines for that.
        internal HashSet<string> InputFilter
        {
            get
            {
                List<Machine> us = MachineManager.MachinesUsing(Id);
                if (_filterVersion == MachineManager.IndexVersion) return _filter;
                _filterVersion = MachineManager.IndexVersion;
                _filter = null;
                // No machines using the chest means a null filter, and Accepts then lets
                // everything in.
                if (us == null) return null;
                for (int i = 0; i < us.Count; i++)
                {
                    Machine m = us[i];
                    // Only machines that draw from this chest add to the filter, so a chest used
                    // only as an output stays unfiltered.
                    if (m == null || !m.Inputs.Contains(Id)) continue;
                    if (_filter == null) _filter = new HashSet<string>(StringComparer.Ordinal);
                    // Allowed items are every conversion key plus the fuel, merged across all
                    // reading machines.
                    foreach (string k in m.Conversions.Keys) _filter.Add(k);
                    if (m.FuelPrefab != null) _filter.Add(m.FuelPrefab);
                }
                return _filter;
            }
        }

        // message=false is for when we only want to check; a per-frame popup would wear the player out
        internal bool Accepts(ItemDrop.ItemData item, bool message)
        {
            HashSet<string> f = InputFilter;
            if (f == null || item == null) return true;
            if (item.m_dropPrefab != null && f.Contains(item.m_dropPrefab.name)) return true;
            // Only rejections that ask for a message show one, and at most once a second.
            if (message && Time.unscaledTime >= _nextFilterMessage)
            {
                _nextFilterMessage = Time.unscaledTime + 1f;
                LinkController.Message(Lang.Format("chest_filter_lines", FilterText(f)));
            }
            return false;
        }

        // Localized names, wrapped at about 45 characters a line
        private static string FilterText(HashSet<string> filter)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int line = 0;
            foreach (string p in filter)
            {
                string n = MenuHost.ItemName(p);
                if (line > 0)
                {
                    sb.Append(',');
                    if (line + n.Length + 2 > 45) { sb.Append('\n'); line = 0; }
                    else { sb.Append(' '); line += 2; }
                }
                sb.Append(n); line += n.Length;
            }
            return sb.ToString();
        }

        // Only the chest's owner may take from or put into it; anyone else
        // asks for the ownership and tries again later
        internal bool CanModify()
        {
            if (!IsValid) return false;
            if (View.IsOwner())
            {
                // Not while someone has the chest open
                if (Container.IsInUse()) return false;
                _lastLocalUse = Time.time;
                return true;
            }
            if (Time.time < _nextClaim) return false;
            _nextClaim = Time.time + 2f;
            // An unowned chest is taken directly. An owned one asks its owner, which may refuse in
            // RPC_Claim.
            if (!View.HasOwner()) View.ClaimOwnership(); else View.InvokeRPC("FP_Claim");
            return false;
        }

        private void RPC_Claim(long sender)
        {
            // The owner keeps the chest while it is open or invalid.
            if (!IsValid || !View.IsOwner() || Container.IsInUse()) return;
            // Used here a moment ago - keep it a while longer
            if (Time.time - _lastLocalUse < 4f) return;
            // A request from this same session is ignored.
            if (sender == ZDOMan.GetSessionID()) return;
            // The object's data is sent to the requester before the owner changes to it.
            ZDOMan.instance.ForceSendZDO(sender, View.GetZDO().m_uid);
            View.GetZDO().SetOwner(sender);
        }

        // Reload the chest's items from its saved data
        internal void Sync()
        {
            if (IsValid) LoadFn(Container);
        }

        internal string CustomName
        {
            // Empty when unnamed or when there is no network object.
            get { ZDO z = Zdo; return z != null ? z.GetString(KeyName, string.Empty) : string.Empty; }
        }

        internal int ColorIndex
        {
            // -1, no paint, when unset or when there is no network object.
            get { ZDO z = Zdo; return z != null ? z.GetInt(KeyColor, -1) : -1; }
        }

        internal string DisplayName
        {
            get
            {
                string n = CustomName;
                if (!string.IsNullOrEmpty(n)) return n;
                string k = Container != null ? Container.m_name : "?";
                // Falls back to the container's own name, localized when localization is loaded.
                return Localization.instance != null ? Localization.instance.Localize(k) : k;
            }
        }

        // Property changes go through whoever currently owns the object.
        internal void Send(string key, string value)
        {
            if (!IsValid) return;
            // Goes to the object's owner, which may be this player. A null value becomes empty,
            // which clears the name.
            View.InvokeRPC("FP_ChestSet", key, value ?? string.Empty);
        }

        private void RPC_Set(long sender, string key, string value)
        {
            // Only the owner writes. A call reaching anyone else is dropped.
            if (!IsValid || !View.IsOwner()) return;
            ZDO z = View.GetZDO();
            if (key == KeyName)
            {
                // Cut to 32 characters, matching the menu's input limit.
                z.Set(KeyName, value.Length > 32 ? value.Substring(0, 32) : value);
            }
            else if (key == KeyColor)
            {
                int i;
                // Non-numbers are ignored and others are clamped: 99 becomes 15, and -5 becomes
                // -1, no paint.
                if (int.TryParse(value, out i)) z.Set(KeyColor, Mathf.Clamp(i, -1, ChestColors.Count - 1));
            }
            // Redraws the owner's own chest. Nothing happens after a name edit, because the colour
            // is unchanged.
            RefreshTint();
        }

        // The wood parts are found once, from the untouched materials.
        // When the chest has no wood at all, nothing would ever be tinted,
        // so those (fridges) tint everything.
        internal void CaptureMaterials()
        {
            // Runs once per chest, so later calls keep the first, untinted capture.
            if (TintRenderers != null) return;
            List<Renderer> all = new List<Renderer>();
            // Includes inactive children, so parts hidden at capture time are tinted too.
            GetComponentsInChildren<Renderer>(true, all);
            List<Renderer> wood = new List<Renderer>();
            List<Renderer> every = new List<Renderer>();
            for (int r = 0; r < all.Count; r++)
            {
                Renderer rend = all[r];
                // Only mesh and skinned mesh renderers are considered.
                if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                every.Add(rend);
                Material[] mats = rend.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    if (!ChestColors.IsWood(mats[m])) continue;
                    // One wood slot takes in the whole renderer, and Apply later tints only its
                    // wood slots.
                    wood.Add(rend); break;
                }
            }
            HasWood = wood.Count > 0;
            List<Renderer> target = HasWood ? wood : every;
            TintRenderers = target.ToArray();
            OriginalMaterials = new Material[TintRenderers.Length][];
            // Material arrays from before any tint, which Apply restores for no paint.
            for (int i = 0; i < TintRenderers.Length; i++) OriginalMaterials[i] = TintRenderers[i].sharedMaterials;
        }

        // Work only happens when the colour changed.
        internal void RefreshTint()
        {
            int c = ColorIndex;
            // Skips the work when the colour is unchanged.
            if (c == _shownColor) return;
            _shownColor = c;
            ChestColors.Apply(this, c);
        }

    }
}
