/*
 * Shows a click-through overlay for the open link session: machine name, current step, numbered
 * input and output chest lists, and key help. Refresh hides it when LinkController.Session is
 * null, builds it lazily under the inventory GUI's root canvas the first time a session needs it,
 * and rewrites the texts only when LinkController.SessionVersion differs from the version last
 * shown. Forget drops the cached objects so the next Refresh rebuilds them.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static FireKeeper.UiKit;

namespace FireKeeper
{
    // The link-mode panel, anchored at the top right of the screen. LinkController calls
    // Refresh() while the link state changes; it hides itself when no session is active.
    internal static class LinkPanel
    {
        private const float W = 380f;
        private const float Pad = 16f;

        private static RectTransform _panel;
        private static TextMeshProUGUI _title, _step, _inputs, _outputs, _help;
        private static Image _stepBar;
        /// <summary>
        /// -1 forces the next Refresh with a session to rewrite all texts.
        /// </summary>
        private static int _shownVersion = -1;
        /// <summary>
        /// One builder shared by every Line call; ToString copies the result before the next call
        /// clears it.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(256);

        internal static void Forget() { _panel = null; _shownVersion = -1; } // objects died with the last world; rebuild lazily

        internal static void Refresh()
        {
            var m = LinkController.Session;
            if (m == null)
            {
                if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                // Reset so the texts are rewritten when a session next opens.
                _shownVersion = -1;
                return;
            }
            // Without the inventory GUI there is no canvas to attach to, so building waits for a
            // later Refresh.
            if (InventoryGui.instance == null) return;
            if (_panel == null) Build();
            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);
            // Visibility is ensured on every call, but the texts are rebuilt only when the version
            // moved.
            if (_shownVersion == LinkController.SessionVersion) return;
            _shownVersion = LinkController.SessionVersion;

            var step1 = LinkController.Step == 1;
            _title.text = m.DisplayName;
            _step.text = Lang.Get(step1 ? "link_step1" : "link_step2");
            // The bar takes the line color of the list being picked.
            _stepBar.color = step1 ? Connections.InputColor : Connections.OutputColor;
            _inputs.text = Line(Lang.Get("links_inputs"), LinkController.SessionInputs, "#5AFF73", step1);
            _outputs.text = Line(Lang.Get("links_outputs"), LinkController.SessionOutputs, "#FF9A26", !step1);

            // Backspace gets a localized name; any other key shows its KeyCode name.
            var key = FireKeeperPlugin.CancelLinkKey.Value == KeyCode.Backspace
                ? Lang.Get("key_backspace") : FireKeeperPlugin.CancelLinkKey.Value.ToString();
            _help.text = "•  " + Lang.Get("link_help_click") + "\n•  " + Lang.Get(step1 ? "link_help_next" : "link_help_save") + "\n•  " + Lang.Format("link_help_cancel", key);
        }

        /// <summary>
        /// Builds text such as "• Inputs : #1 name, #2 name", bolding the label of the current
        /// step; an unloaded chest shows the unloaded text but keeps its number.
        /// </summary>
        private static string Line(string label, System.Collections.Generic.List<long> ids, string color, bool current)
        {
            Sb.Length = 0;
            Sb.Append("<color=").Append(color).Append(">•</color> ");
            Sb.Append(current ? "<b>" : string.Empty).Append(label).Append(current ? "</b>" : string.Empty).Append(" : ");
            if (ids.Count == 0) Sb.Append("<color=#A89F8F>").Append(Lang.Get("links_none")).Append("</color>");
            for (var i = 0; i < ids.Count; i++)
            {
                if (i > 0) Sb.Append(", ");
                var chest = Chests.Get(ids[i]);
                Sb.Append('#').Append(i + 1).Append(' ').Append(chest != null ? chest.DisplayName : Lang.Get("link_unloaded"));
            }
            return Sb.ToString();
        }

        private static void Build()
        {
            var inv = InventoryGui.instance;
            var canvas = inv.GetComponentInParent<Canvas>();
            // Attaches to the root canvas when one is found, else directly under the inventory
            // GUI.
            var parent = canvas != null ? canvas.rootCanvas.transform : inv.transform;

            var pg = new GameObject("FireKeeper_LinkPanel", typeof(RectTransform), typeof(Image));
            _panel = pg.GetComponent<RectTransform>();
            _panel.SetParent(parent, false);
            // Anchored and pivoted at the top right, 24 units in from the right and 160 down, 380
            // by 236.
            _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 1f);
            _panel.pivot = new Vector2(1f, 1f);
            _panel.anchoredPosition = new Vector2(-24f, -160f);
            _panel.sizeDelta = new Vector2(W, 236f);

            var bg = pg.GetComponent<Image>();
            StylePanel(bg);
            bg.raycastTarget = false; // clicks pass straight to chests

            // The group blocks no raycasts and ignores parent groups, so the panel stays
            // non-interactive regardless of the groups above it.
            var cg = pg.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            cg.ignoreParentGroups = true;

            // The 348 width is W minus Pad on both sides (380 - 2 × 16).
            _stepBar = NewImage("StepBar", _panel, new Vector2(0, 0), new Vector2(W, 4f), Connections.InputColor);
            _title = NewText("Title", _panel, new Vector2(Pad, 12f), new Vector2(348f, 28f), "", 21f, Gold, TextAlignmentOptions.MidlineLeft, false, TitleFont);
            _step = NewText("Step", _panel, new Vector2(Pad, 42f), new Vector2(348f, 22f), "", 16f, TextColor, TextAlignmentOptions.MidlineLeft, false, null);
            NewImage("Rule", _panel, new Vector2(Pad, 68f), new Vector2(348f, 1f), new Color(GoldDim.r, GoldDim.g, GoldDim.b, 0.45f));

            // The blocks stack at 76, 118 and 164; the help box ends at 228, inside the 236-unit
            // panel height.
            _inputs = NewText("Inputs", _panel, new Vector2(Pad, 76f), new Vector2(348f, 40f), "", 14f, TextColor, TextAlignmentOptions.TopLeft, true, null);
            _outputs = NewText("Outputs", _panel, new Vector2(Pad, 118f), new Vector2(348f, 40f), "", 14f, TextColor, TextAlignmentOptions.TopLeft, true, null);
            _help = NewText("Help", _panel, new Vector2(Pad, 164f), new Vector2(348f, 64f), "", 13f, TextDim, TextAlignmentOptions.TopLeft, true, null);
        }
    }
}
