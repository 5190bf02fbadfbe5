/*
 * Keeps a registry of machines and, once a second, feeds the owned ones from their linked chests
 * within a dose budget. Machines join through Add and leave through Remove, and both mark a
 * chest-to-machine index as stale. The index is rebuilt on the next lookup, whether that lookup
 * comes from ChestChanged, MachinesUsing or Update. Update ticks each eligible machine, gathers
 * those that want feeding into Candidates, and hands out doses round by round. Any candidate left
 * unfed is told to sleep. Reset returns every shared list, the flag and both timers to their
 * starting state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FireKeeper
{
    // One loop for every machine. Once a second each owned machine that has
    // links, is blocked, is off or has active catalysts ticks; those that need
    // a check and want feeding become candidates, the rest sleep. Candidates
    // are fed emptiest first until the per-second dose budget is spent or
    // nobody takes a dose; those that got nothing sleep until a linked chest
    // changes.
    internal static class MachineManager
    {
        /// <summary>
        /// Registry walked by Update. Registered keeps each machine in it at most once, and Update
        /// removes null entries as it meets them.
        /// </summary>
        internal static readonly List<Machine> All = new List<Machine>();

        // Chest id -> machines that link it, rebuilt lazily when links change.
        static readonly Dictionary<long, List<Machine>> ByChest = new Dictionary<long, List<Machine>>();
        /// <summary>
        /// Starts true so the first lookup builds the index. Add, Remove, LinksChanged and null
        /// pruning all set it again.
        /// </summary>
        static bool _indexDirty = true;

        /// <summary>
        /// Both lists are reused on every tick. FedFlags[i] tracks whether Candidates[i] took at
        /// least one dose this tick.
        /// </summary>
        static readonly List<Machine> Candidates = new List<Machine>();
        static readonly List<bool> FedFlags = new List<bool>();

        /// <summary>
        /// Sorts by ascending FillRatio, then by ascending LinkStamp on a tie. For example, 0.2
        /// comes before 0.5, and two machines at 0.3 keep LinkStamp order.
        /// </summary>
        static readonly Comparison<Machine> ByEmptiest = (a, b) =>
        {
            int c = a.FillRatio.CompareTo(b.FillRatio);
            return c != 0 ? c : a.LinkStamp.CompareTo(b.LinkStamp);
        };

        static float _nextTick;
        /// <summary>
        /// Zero means no tick has run yet, so the first tick acts on one second.
        /// </summary>
        static float _lastTick;

        internal static void Add(Machine m)
        {
            // A duplicate Add does nothing.
            if (m.Registered) return;
            m.Registered = true;
            All.Add(m);
            _indexDirty = true;
        }

        internal static void Remove(Machine m)
        {
            if (!m.Registered) return;
            m.Registered = false;
            All.Remove(m);
            _indexDirty = true;
        }

        // A machine's links turned over. Recount the index; wake no one.
        internal static void LinksChanged(Machine m)
        {
            _indexDirty = true;
        }

        internal static void ChestChanged(long chestId)
        {
            // Wakes every machine linked to the changed chest.
            if (_indexDirty) RebuildIndex();
            List<Machine> list;
            if (!ByChest.TryGetValue(chestId, out list)) return;
            for (int i = 0; i < list.Count; i++) list[i].Wake();
        }

        /// <summary>
        /// Hands back the index's own list, or null when no machine links the chest. IndexVersion
        /// rises each time a rebuild replaces these lists.
        /// </summary>
        internal static List<Machine> MachinesUsing(long chestId)
        {
            if (_indexDirty) RebuildIndex();
            List<Machine> list;
            return ByChest.TryGetValue(chestId, out list) ? list : null;
        }

        internal static int IndexVersion { get; private set; }

        static void RebuildIndex()
        {
            _indexDirty = false;
            IndexVersion++;
            ByChest.Clear();
            for (int i = 0; i < All.Count; i++)
            {
                Machine m = All[i];
                AddIndex(m, m.Inputs);
                AddIndex(m, m.Outputs);
            }
        }

        static void AddIndex(Machine m, List<long> ids)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                List<Machine> list;
                if (!ByChest.TryGetValue(ids[i], out list))
                {
                    list = new List<Machine>();
                    ByChest[ids[i]] = list;
                }
                // Stops a machine from being listed twice when the same chest id appears more than
                // once in its inputs and outputs.
                if (!list.Contains(m)) list.Add(m);
            }
        }

        internal static void Update()
        {
            // Does nothing until a ZNet instance exists and at least one machine is registered.
            if (ZNet.instance == null || All.Count == 0) return;
            float now = Time.time;
            if (now < _nextTick) return;

            // Machines act on the real elapsed time since the last tick, not
            // the nominal second, capped at five seconds after a hitch.
            float deltaTime = _lastTick > 0f ? Mathf.Min(now - _lastTick, 5f) : 1f;
            _lastTick = now;
            _nextTick = now + 1f;

            Candidates.Clear();
            // Walks backwards so that RemoveAt never skips the next entry.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Machine m = All[i];
                if (m == null) { All.RemoveAt(i); _indexDirty = true; continue; }

                // Only the owning peer ticks or feeds a machine.
                if (!m.IsOwner) continue;
                if (!(m.HasLinks || m.Blocked || m.IsOff || m.ActiveCatalysts != 0))
                    continue;

                m.Tick(deltaTime);

                // A blocked machine still ticks but never becomes a candidate.
                if (m.Blocked) continue;

                // Only a machine that needs a check is considered; one that
                // wants nothing goes to sleep.
                if (m.NeedsCheck)
                {
                    if (m.WantsFeed)
                        Candidates.Add(m);
                    else
                        m.Sleep();
                }
            }

            if (Candidates.Count == 0) return;

            // The emptiest machine gets fed first.
            Candidates.Sort(ByEmptiest);

            // Budget per dose actually fed, not per machine woken. Fed
            // machines are rescanned until the budget is spent or none
            // feeds; machines that got nothing sleep.
            FedFlags.Clear();
            for (int i = 0; i < Candidates.Count; i++) FedFlags.Add(false);

            // For example, with a budget of 3 and candidates A and B, round one feeds A and B and
            // round two feeds A. If the budget is zero or below, no round runs and every candidate
            // sleeps.
            int budget = FireKeeperPlugin.DosesPerSecond.Value;
            bool progress = true;
            while (progress && budget > 0)
            {
                progress = false;
                for (int i = 0; i < Candidates.Count && budget > 0; i++)
                {
                    Machine m = Candidates[i];
                    // Checked again each round, because earlier doses can leave a machine wanting
                    // nothing more.
                    if (!m.WantsFeed) continue;
                    if (m.FeedDose()) { FedFlags[i] = true; progress = true; budget--; }
                }
            }
            for (int i = 0; i < Candidates.Count; i++)
                if (!FedFlags[i]) Candidates[i].Sleep();

            Candidates.Clear();
        }

        internal static void Reset()
        {
            All.Clear();
            ByChest.Clear();
            Chests.Clear();
            Candidates.Clear();
            FedFlags.Clear();
            _indexDirty = true;
            // With both timers at zero, the next Update runs at once and acts on one second.
            _nextTick = 0f;
            _lastTick = 0f;
        }
    }
}
