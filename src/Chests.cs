/*
 * Tracks every piece chest that can join the network and moves items into and out of them for the
 * machines. Attach adds a ChestTracker to a qualifying container; the tracker then calls Register
 * and Unregister, which maintain two lookups: one by a position-derived id, one by inventory.
 * Machines keep lists of chest ids, so Take, Add, Total and HasRoom resolve each id through Get
 * and skip chests that are gone or invalid. Before any change, a chest must pass CanModify and is
 * then synced, so the item moves go through that chest's own inventory.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FireKeeper
{
    /// Tous les coffres du réseau : distribution des consommations et des productions.
    internal static class Chests
    {
        /// <summary>
        /// Keyed by the id from ComputeId, so the same chest rebuilt at the same spot keeps its
        /// links.
        /// </summary>
        private static readonly Dictionary<long, ChestTracker> ById = new Dictionary<long, ChestTracker>();
        /// <summary>
        /// Reverse lookup that lets inventory-level code find the tracker that owns an inventory.
        /// </summary>
        private static readonly Dictionary<Inventory, ChestTracker> ByInventory = new Dictionary<Inventory, ChestTracker>();

        internal static void Attach(Container container)
        {
            // Only built pieces with a network object qualify; containers with an m_wagon set are
            // skipped entirely.
            if (container == null || container.m_wagon != null) return;
            if (container.GetComponent<Piece>() == null) return;
            ZNetView net = container.GetComponent<ZNetView>();
            if (net == null || net.GetZDO() == null) return;
            // Prevents a second tracker when Attach runs again for the same container.
            if (container.GetComponent<ChestTracker>() != null) return;
            container.gameObject.AddComponent<ChestTracker>().Init(container, net);
        }

        internal static ChestTracker Of(Inventory inv)
        {
            ChestTracker chest;
            // The trailing null test also rejects a tracker whose Unity object has already been
            // destroyed.
            return inv != null && ByInventory.TryGetValue(inv, out chest) && chest != null ? chest : null;
        }

        internal static void Register(ChestTracker chest)
        {
            // A newer tracker with the same id replaces the old entry, and the machine manager is
            // told the chest changed.
            ById[chest.Id] = chest;
            if (chest.Inventory != null) ByInventory[chest.Inventory] = chest;
            MachineManager.ChestChanged(chest.Id);
        }

        internal static void Unregister(ChestTracker chest)
        {
            ChestTracker known;
            // The id entry is removed only if it still points to this tracker, so a replacement
            // registered under the same id survives.
            if (ById.TryGetValue(chest.Id, out known) && known == chest) ById.Remove(chest.Id);
            if (chest.Inventory != null) ByInventory.Remove(chest.Inventory);
        }

        internal static void Clear() { ById.Clear(); ByInventory.Clear(); }

        /// Une autre machine que `except` relie-t-elle encore cet identifiant ?
        internal static bool IsLinked(long id, Machine except = null)
        {
            List<Machine> users = MachineManager.MachinesUsing(id);
            if (users == null) return false;
            for (int i = 0; i < users.Count; i++)
            {
                Machine m = users[i];
                // Entries that are null, invalid or the excluded machine are ignored, so one
                // machine can ask whether any other machine still needs the chest.
                if (m == null || m == except || !m.IsValid) continue;
                if (m.Inputs.Contains(id) || m.Outputs.Contains(id)) return true;
            }
            return false;
        }

        /// Plus personne ne relie ce lieu : reprend l'aspect d'origine.
        internal static void ResetIfUnlinked(long id, Machine except)
        {
            ChestTracker chest = Get(id);
            if (chest == null || !chest.IsValid) return;
            bool hasColor = chest.ColorIndex >= 0, hasName = chest.CustomName.Length > 0;
            // Nothing is sent when the chest has no custom color or name, or when another machine
            // still links it.
            if ((!hasColor && !hasName) || IsLinked(id, except)) return;
            if (hasColor) chest.Send(ChestTracker.KeyColor, "-1");
            if (hasName) chest.Send(ChestTracker.KeyName, string.Empty);
        }

        internal static ChestTracker Get(long id)
        {
            ChestTracker chest;
            return ById.TryGetValue(id, out chest) && chest != null && chest.IsValid ? chest : null;
        }

        /// Hachage FNV du prefab et de la position arrondie au 0,05 m.
        internal static long ComputeId(int prefabHash, Vector3 p)
        {
            const long offset = -3750763034362895579L;
            long id = offset;
            // Each value is XORed in and then multiplied. For example, x = 1.23 becomes
            // round(24.6) = 25, so positions within about 2.5 cm of each other give the same step.
            id = (id ^ (uint)prefabHash) * 1099511628211L;
            id = (id ^ (uint)Mathf.RoundToInt(p.x * 20f)) * 1099511628211L;
            id = (id ^ (uint)Mathf.RoundToInt(p.y * 20f)) * 1099511628211L;
            id = (id ^ (uint)Mathf.RoundToInt(p.z * 20f)) * 1099511628211L;
            // Clearing the sign bit keeps the id non-negative, and a result of 0 is turned into 1,
            // so 0 is never returned.
            id = id & 0x7fffffffffffffffL;
            return id != 0L ? id : 1L;
        }

        internal static int Total(List<long> ids, string prefab)
        {
            int total = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                ChestTracker chest = Get(ids[i]);
                if (chest != null) total += chest.Count(prefab);
            }
            return total;
        }

        private static readonly List<ItemDrop.ItemData> TempItems = new List<ItemDrop.ItemData>();

        /// Retire jusqu'au nombre demandé, en respectant la réserve de graines si besoin .
        internal static int Take(List<long> ids, string prefab, int amount, bool seedReserve = false)
        {
            if (amount <= 0) return 0;
            if (seedReserve)
            {
                // With the reserve on, only the surplus can be taken. With 80 in the chests, a
                // reserve of 50 and a request of 40, only 30 are taken; at 50 or fewer, nothing is
                // taken.
                int spare = Total(ids, prefab) - Settings.SeedReserve;
                if (spare <= 0) return 0;
                amount = Mathf.Min(amount, spare);
            }
            int removed = 0;
            for (int i = 0; i < ids.Count && removed < amount; i++)
            {
                ChestTracker chest = Get(ids[i]);
                // Chests are drained in list order. The method may return less than asked when
                // stacks run out or chests refuse changes.
                if (chest == null || chest.Count(prefab) <= 0 || !chest.CanModify()) continue;
                chest.Sync();
                removed += RemoveFrom(chest.Inventory, prefab, amount - removed);
            }
            return removed;
        }

        private static int RemoveFrom(Inventory inv, string prefab, int amount)
        {
            if (inv == null) return 0;
            // The shared buffer holds matching stacks so they are gathered before any removal
            // begins.
            TempItems.Clear();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                // Items match on their drop prefab's name, so the prefab string must be the exact
                // object name.
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) TempItems.Add(it);
            }
            int removed = 0;
            for (int i = 0; i < TempItems.Count && removed < amount; i++)
            {
                ItemDrop.ItemData it = TempItems[i];
                int take = Mathf.Min(it.m_stack, amount - removed);
                // Only a successful RemoveItem counts, so the total reflects what really left the
                // chest.
                if (inv.RemoveItem(it, take)) removed += take;
            }
            TempItems.Clear();
            return removed;
        }

        /// Dépose le produit dans les coffres de sortie .
        internal static int Add(List<long> ids, GameObject prefab, int amount)
        {
            int added = 0;
            for (int i = 0; i < ids.Count && added < amount; i++)
            {
                ChestTracker chest = Get(ids[i]);
                if (chest == null) continue;
                Inventory inv = chest.Inventory;
                // A chest that cannot take even one unit is skipped before it is synced.
                if (inv == null || !inv.CanAddItem(prefab, 1) || !chest.CanModify()) continue;
                chest.Sync();
                // Trace from 20: if 20 does not fit, try 10; then 5 (halving while above 8); then
                // 4, 3, and so on. The first size that fits is added in full.
                int left = amount - added;
                // Réduit la quantité jusqu'à ce qu'elle tienne dans le coffre.
                while (left > 0 && !inv.CanAddItem(prefab, left)) left = left > 8 ? left / 2 : left - 1;
                if (left <= 0 || !inv.AddItem(prefab, left)) continue;
                added += left;
            }
            return added;
        }

        internal static bool HasRoom(List<long> ids, GameObject prefab)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                ChestTracker chest = Get(ids[i]);
                Inventory inv = chest == null ? null : chest.Inventory;
                if (inv != null && inv.CanAddItem(prefab, 1)) return true;
            }
            return false;
        }

        /// Le coffre est plein pour cet objet .
        internal static bool IsFullFor(long id, GameObject product)
        {
            ChestTracker chest = Get(id);
            if (chest == null) return true;
            Inventory inv = chest.Inventory;
            if (inv == null) return true;
            // A missing chest or inventory counts as full. With no product, the test is whether
            // any slot is empty.
            return product != null ? !inv.CanAddItem(product, 1) : !inv.HaveEmptySlot();
        }
    }
}
