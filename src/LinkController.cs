/*
 * Runs a per-frame state machine for choosing a machine's input and output chests with the hammer.
 * Update is the entry point: it cancels or idles when the hammer is not held or a blocking UI is
 * open, otherwise raycasts for a hovered machine or chest, highlights it, redraws connection lines
 * and turns an Attack press into OnClick. The session lives in static state (Session, Step,
 * SessionInputs, SessionOutputs) that LinkPanel reads, and every change bumps SessionVersion so
 * the panel only rebuilds its text when something moved. StartSession must open a session first;
 * NextStep then moves from inputs to outputs, and finally sends the joined id lists to the machine
 * and resets chests that were dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static FireKeeper.UiKit;

namespace FireKeeper
{
    // The linking activity: hover a machine or a chest with the hammer and press Attack
    // to open its menu. In link mode, clicking chests toggles them in the current step's
    // list and clicking the machine again moves to the next step or saves the set; the
    // cancel key aborts. The chosen set is shown on a panel. Connections are drawn only
    // while the hammer is held.
    internal static class LinkController
    {
        /// <summary>
        /// The layer mask is built lazily on first use; -1 marks it as not yet computed.
        /// </summary>
        private static int _rayMask = -1;
        /// <summary>
        /// Fixed buffer for RaycastNonAlloc, so at most 8 hits along the ray are considered.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[8];

        /// <summary>
        /// Working copies of the chest ids during a session; DrawLines and LinkPanel show these
        /// instead of the machine's saved links while a session is open.
        /// </summary>
        internal static readonly List<long> SessionInputs = new List<long>();
        internal static readonly List<long> SessionOutputs = new List<long>();
        /// <summary>
        /// Scratch list of the machine's links before saving, so ClearRemoved can find chests the
        /// new set no longer uses.
        /// </summary>
        private static readonly List<long> OldLinks = new List<long>();

        internal static Machine Session;
        internal static int Step;      // 1 = picking inputs, 2 = picking outputs
        /// <summary>
        /// Incremented on every session change; LinkPanel compares it with the version it last
        /// showed and skips rebuilding when they match.
        /// </summary>
        internal static int SessionVersion;

        // Hover target: a machine, or a chest.
        private static Machine _hoverMachine;
        private static ChestTracker _hoverChest;
        /// <summary>
        /// Time.time before which HighlightHover does nothing.
        /// </summary>
        private static float _nextHighlight;
        /// <summary>
        /// Lets Idle call HideAll once after drawing stops, not every idle frame.
        /// </summary>
        private static bool _linesShown;

        private static string _chestHover;

        private static int RayMask
        {
            get
            {
                if (_rayMask == -1)
                    _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
                return _rayMask;
            }
        }

        internal static void Update()
        {
            // Only works while the hammer is equipped.
            if (!RedHammer.EquippedByLocalPlayer)
            {
                // Putting the hammer away cancels an open session with a message.
                if (Session != null) CancelSession(message: true);
                Idle();
                return;
            }

            // A session whose machine became invalid is dropped silently before any drawing or
            // clicking uses it.
            if (Session != null && !Session.IsValid) CancelSession(message: false);

            // Menus, chat, death or teleporting suspend hovering and clicks and hide the lines,
            // but keep the session open.
            if (BlockingUi()) { Idle(); return; }

            FindTarget(out _hoverMachine, out _hoverChest);
            HighlightHover();
            DrawLines();

            // Cancel is checked after this frame's lines are drawn; returning keeps the same press
            // from also counting as a click.
            if (Session != null && ZInput.GetKeyDown(FireKeeperPlugin.CancelLinkKey.Value, false))
            {
                CancelSession(message: true);
                return;
            }

            if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")) OnClick();
        }

        private static void Idle()
        {
            _hoverMachine = null;
            _hoverChest = null;
            if (_linesShown) { Connections.HideAll(); _linesShown = false; }
            // Still refreshed here, so the panel hides once no session remains.
            LinkPanel.Refresh();
        }

        /// <summary>
        /// Clears the session without a message, without bumping SessionVersion and without
        /// refreshing the panel.
        /// </summary>
        internal static void Shutdown()
        {
            Session = null;
            SessionInputs.Clear();
            SessionOutputs.Clear();
            _hoverMachine = null;
            _hoverChest = null;
        }

        private static bool BlockingUi()
        {
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                TextInput.IsVisible() || Minimap.IsOpen() || Hud.InRadial() ||
                GameCamera.InFreeFly() || StoreGui.IsVisible())
                return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;

            var player = Player.m_localPlayer;
            return player == null || player.IsDead() || player.IsTeleporting();
        }

        private static void FindTarget(out Machine machine, out ChestTracker chest)
        {
            machine = null;
            chest = null;
            var cam = GameCamera.instance;
            if (cam == null) return;

            var t = cam.transform;
            // Casts from the camera up to 40 units, ignoring triggers; the hits are not sorted, so
            // the loop below looks for the nearest.
            var n = Physics.RaycastNonAlloc(t.position, t.forward, Hits, 40f, RayMask, QueryTriggerInteraction.Ignore);

            // Never select yourself.
            var closest = float.MaxValue;
            Collider hit = null;
            // Keeps the nearest hit whose collider is not inside the local player's hierarchy.
            for (var i = 0; i < n; i++)
                if (Hits[i].distance < closest && Hits[i].collider != null && !IsLocalPlayer(Hits[i].collider))
                {
                    closest = Hits[i].distance;
                    hit = Hits[i].collider;
                }
            if (hit == null) return;
            var player = Player.m_localPlayer;
            // A target whose transform is over 25 units from the player is ignored, even though
            // the ray reaches 40.
            if (player != null && Vector3.Distance(player.transform.position, hit.transform.position) > 25f) return;

            machine = hit.GetComponentInParent<Machine>();
            // A machine wins; a chest is only looked up when no Machine is among the collider's
            // parents.
            if (machine == null) chest = hit.GetComponentInParent<ChestTracker>();
        }

        private static bool IsLocalPlayer(Collider c)
        {
            var player = Player.m_localPlayer;
            return player != null && c.transform.IsChildOf(player.transform);
        }

        private static void HighlightHover()
        {
            if (Time.time < _nextHighlight) return;
            _nextHighlight = Time.time + 0.15f; // Highlight() refreshes the effect's timer, so it is throttled
            // Prefers the machine, then the chest; seen as a Component, either one serves the
            // same GetComponent call.
            var target = _hoverMachine != null ? (Component)_hoverMachine : _hoverChest;
            if (target == null) return;
            var wnt = target.GetComponent<WearNTear>();
            if (wnt != null) wnt.Highlight();
        }

        private static void DrawLines()
        {
            // While a session is open its lines are drawn whatever is hovered; otherwise the
            // hovered machine's saved links are previewed.
            var origin = Session ?? _hoverMachine;
            Connections.Begin();
            if (origin != null)
            {
                var from = MachinePoint(origin);
                var inputs = Session != null ? SessionInputs : origin.Inputs;
                var outputs = Session != null ? SessionOutputs : origin.Outputs;
                // Inputs run from chest to machine and outputs from machine to chest; ids that
                // Chests.Get cannot resolve are skipped.
                for (var i = 0; i < inputs.Count; i++)
                {
                    var chest = Chests.Get(inputs[i]);
                    if (chest != null) Connections.Draw(ChestPoint(chest), from, Connections.InputColor);
                }
                for (var i = 0; i < outputs.Count; i++)
                {
                    var chest = Chests.Get(outputs[i]);
                    if (chest != null) Connections.Draw(from, ChestPoint(chest), Connections.OutputColor);
                }
            }
            // Begin and End bracket every frame's drawing, even when there is no origin and
            // nothing is drawn.
            Connections.End();
            _linesShown = true;
        }

        /// <summary>
        /// Lines attach 1.2 units above a machine's origin and 0.6 above a chest's.
        /// </summary>
        private static Vector3 MachinePoint(Machine m) { return m.transform.position + Vector3.up * 1.2f; }
        private static Vector3 ChestPoint(ChestTracker c) { return c.transform.position + Vector3.up * 0.6f; }

        // ---- interaction ----------------------------------------------------

        // Hover then Attack. In link mode the session's machine advances the step and a
        // chest is toggled; otherwise the hovered machine's or chest's menu opens.
        private static void OnClick()
        {
            if (Session != null)
            {
                // The session's machine advances the step, another machine only gets a warning,
                // and a click on nothing does nothing.
                if (_hoverMachine == Session) NextStep();
                else if (_hoverChest != null) ToggleChest(_hoverChest);
                else if (_hoverMachine != null) Message(Lang.Get("link_other_machine"));
                return;
            }
            if (_hoverMachine != null) MenuHost.OpenMachine(_hoverMachine);
            else if (_hoverChest != null) MenuHost.OpenChest(_hoverChest);
        }

        // What the menus use to offer linking: only where the player has ward access.
        internal static bool CanEdit(Component target)
        {
            return target != null && PrivateArea.CheckAccess(target.transform.position, 0f, true, false);
        }

        // A private chest built by someone else is refused.
        internal static bool CanUseChest(ChestTracker chest, bool message)
        {
            // The ward check comes first; the ownership check is skipped when the chest has no
            // Piece or there is no local player.
            if (!CanEdit(chest)) { if (message) Message(Lang.Get("link_denied")); return false; }

            var player = Player.m_localPlayer;
            if (chest.Container.m_privacy == Container.PrivacySetting.Private && chest.Piece != null &&
                player != null && chest.Piece.GetCreator() != player.GetPlayerID())
            {
                if (message) Message(Lang.Get("link_private")); return false;
            }
            return true;
        }

        internal static void StartSession(Machine machine)
        {
            if (machine == null || !machine.IsValid) return;
            if (!CanEdit(machine)) { Message(Lang.Get("link_denied")); return; }

            machine.ReadLinks(force: false);

            Session = machine;
            SessionInputs.Clear();
            SessionInputs.AddRange(machine.Inputs);
            SessionOutputs.Clear();
            SessionOutputs.AddRange(machine.Outputs);

            // Start on outputs when only inputs are linked so far.
            Step = machine.Inputs.Count > 0 && machine.Outputs.Count == 0 ? 2 : 1;
            SessionVersion++;
            LinkPanel.Refresh();
        }

        private static void ToggleChest(ChestTracker chest)
        {
            if (!CanUseChest(chest, true)) return;

            // Clicking a chest already in the current step's list removes it.
            var current = Step == 1 ? SessionInputs : SessionOutputs;
            if (current.Remove(chest.Id)) { UiKit.PlayClick(); }
            else
            {
                // A chest can't be both: adding an existing input as an output is refused, while
                // adding an existing output as an input moves it out of outputs.
                if (Step == 2 && SessionInputs.Contains(chest.Id)) { Message(Lang.Get("link_same")); return; }
                if (Step == 1) SessionOutputs.Remove(chest.Id);
                current.Add(chest.Id);
                UiKit.PlayClick();
            }
            SessionVersion++;
            LinkPanel.Refresh();
        }

        private static void NextStep()
        {
            UiKit.PlayClick();
            // In step 1 the machine click only moves to step 2; the click in step 2 saves.
            if (Step == 1) { Step = 2; SessionVersion++; LinkPanel.Refresh(); return; }

            var machine = Session;
            // The saved value is the input list and the output list, each joined by
            // Machine.JoinIds, separated by "|".
            var value = Machine.JoinIds(SessionInputs) + "|" + Machine.JoinIds(SessionOutputs);
            // The session ends here, but SessionInputs and SessionOutputs stay filled so
            // ClearRemoved can compare against them; StartSession or Shutdown clears them.
            Session = null;
            SessionVersion++;

            // Collected before Send, so the list holds the machine's links as they were before
            // this save.
            OldLinks.Clear();
            OldLinks.AddRange(machine.Inputs);
            OldLinks.AddRange(machine.Outputs);
            machine.Send("links", value);
            ClearRemoved(machine);
            Message(Lang.Get("link_saved"));
            LinkPanel.Refresh();
        }

        private static void ClearRemoved(Machine machine)
        {
            // Each earlier id found in neither new list goes to Chests.ResetIfUnlinked; an id
            // listed twice in OldLinks is passed twice.
            for (var i = 0; i < OldLinks.Count; i++)
            {
                var id = OldLinks[i];
                if (!SessionInputs.Contains(id) && !SessionOutputs.Contains(id))
                    Chests.ResetIfUnlinked(id, machine);
            }
            OldLinks.Clear();
        }

        internal static void CancelSession(bool message)
        {
            // With no session this returns early, so repeated calls neither message nor bump the
            // version.
            if (Session == null) return;
            Session = null;
            SessionInputs.Clear();
            SessionOutputs.Clear();
            SessionVersion++;
            if (message) Message(Lang.Get("link_cancelled"));
            LinkPanel.Refresh();
        }

        internal static void Message(string text)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // Hover lines for the hammer, cached per language version.
        internal static string HoverSuffix(Machine m)
        {
            // Returns null, adding nothing to the hover text, when there is no machine or the
            // hammer is not held.
            if (m == null || !RedHammer.EquippedByLocalPlayer) return null;
            // A language change empties the whole cache so every status string is rebuilt in the
            // new language.
            if (_hoverLangVersion != Lang.Version) { _hoverLangVersion = Lang.Version; Array.Clear(HoverCache, 0, HoverCache.Length); }
            // The status value indexes the six-slot cache, so each status's string is built once
            // per language version.
            var i = (int)m.ReadStatus();
            return HoverCache[i] ?? (HoverCache[i] = "\n" + Lang.Format("hover_status", MenuHost.StatusText((MachineStatus)i)) + "\n" + Lang.Format("hover_menu", Lang.Get("key_click")));
        }

        /// <summary>
        /// Same caching for chests: one string, rebuilt when the language version changes.
        /// </summary>
        internal static string ChestHoverSuffix
        {
            get
            {
                if (_chestHoverVersion != Lang.Version || _chestHover == null)
                {
                    _chestHoverVersion = Lang.Version;
                    _chestHover = "\n" + Lang.Format("hover_menu", Lang.Get("key_click"));
                }
                return _chestHover;
            }
        }
        private static readonly string[] HoverCache = new string[6];
        /// <summary>
        /// Start at -1 so the first call always builds the strings.
        /// </summary>
        private static int _hoverLangVersion = -1;
        private static int _chestHoverVersion = -1;
    }
}
