/*
 * Builds, on the first Show, one window that edits the open chest's name and colour and lists the
 * machines using it. Show binds a chest and fills the fields, and Refresh redraws from the chest's
 * synced data. Edits go out through ChestTracker.Send so the chest's owner writes them, and only
 * the selection outline changes locally. Hide unbinds the chest. Forget must run when the world
 * unloads, so that the next Show rebuilds against the new scene. All state is static, so only one
 * chest is shown at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FireKeeper
{
    // The container panel. Name and colour live here - they are per chest, not
    // per mod.
    internal static class ChestMenu
    {
        /// <summary>
        /// Window size. The card and footer positions in Build are laid out inside it.
        /// </summary>
        private const float W = 740f;
        private const float H = 470f;

        private static RectTransform _window;
        private static TMPro.TextMeshProUGUI _title;
        private static TMPro.TextMeshProUGUI _machines;
        private static TMPro.TMP_InputField _name;
        /// <summary>
        /// One outline per palette index, in palette order, so ShowSelected can switch on the one
        /// at the chest's ColorIndex.
        /// </summary>
        private static readonly List<GameObject> Outlines = new List<GameObject>();
        private static GameObject _noneOutline;
        // One of them is always shown: the swatches, or the lock line.
        private static readonly List<GameObject> SwatchRoots = new List<GameObject>();
        private static TMPro.TextMeshProUGUI _colorLocked;
        private static ChestTracker _chest;
        /// <summary>
        /// The name last loaded or sent. Commit compares the field against it, so ending an edit
        /// without a change sends nothing.
        /// </summary>
        private static string _sentName;
        private static readonly StringBuilder Sb = new StringBuilder(256);
        /// <summary>
        /// Eight a row, so the sixteen presets fill two rows, at y 154 and 202.
        /// </summary>
        private const int PerRow = 8;

        // True while the chest name is being typed.
        internal static bool IsTyping
        {
            // Reports false before the first Build and after Forget, when there is no field.
            get { return _name != null && _name.isFocused; }
        }

        /// <summary>
        /// _title, _machines and _noneOutline are not cleared. They are only reached once _window
        /// exists again, and the rebuild replaces them.
        /// </summary>
        internal static void Forget()
        {
            // The scene's objects are gone. Drop the references and let the
            // menu build itself again for the next world.
            _window = null;
            _name = null;
            _chest = null;
            Outlines.Clear();
            SwatchRoots.Clear();
            _colorLocked = null;
        }

        internal static void Show(ChestTracker chest)
        {
            _chest = chest;
            // Built lazily the first time any chest is opened, and again after Forget.
            if (_window == null) Build();
            _window.gameObject.SetActive(true);
            MenuHost.Place(_window);
            // _sentName is set first and the field is filled without raising its change events, so
            // an unedited Commit is a no-op.
            _sentName = chest.CustomName;
            _name.SetTextWithoutNotify(_sentName);
            Refresh();
        }

        internal static void Hide()
        {
            if (_window != null && _window.gameObject.activeSelf)
            {
                if (_name != null) _name.DeactivateInputField();
                _window.gameObject.SetActive(false);
            }
            // The chest is unbound even when the window was not showing, so a later Commit or
            // SetColor does nothing.
            _chest = null;
        }

        // Only a real change is sent, so that nothing is saved on every open.
        internal static void Commit()
        {
            if (_chest == null || _name == null || !_chest.IsValid) return;
            // Trimmed, so a name of only spaces becomes empty, which DisplayName treats as no
            // custom name.
            string t = (_name.text ?? string.Empty).Trim();
            if (t == _sentName) return;
            // When the chest may not be used, the typed text is dropped and the last sent name is
            // shown again.
            if (!LinkController.CanUseChest(_chest, true))
            {
                _name.SetTextWithoutNotify(_sentName);
                return;
            }
            // Updated before the send, so ending the edit again with the same text sends nothing
            // more.
            _sentName = t;
            _chest.Send(ChestTracker.KeyName, t);
            // Clearing the UI selection and deactivating the field ends typing after a saved edit.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            _name.DeactivateInputField();
        }

        /// <summary>
        /// Lays out the window at fixed positions: a header, an identity card with the name field
        /// and the swatches or lock text sharing one area, a machines card and a footer. Every
        /// control Refresh and ShowSelected touch is kept in the static fields.
        /// </summary>
        private static void Build()
        {
            _window = MenuHost.NewWindow("FireKeeper_ChestMenu", W, H);
            Transform root = _window;

            // ---- header
            _title = UiKit.NewText("Title", root, new Vector2(24, 14), new Vector2(640, 40), string.Empty,
                30, UiKit.Gold, TMPro.TextAlignmentOptions.Left, false, UiKit.TitleFont);
            Button close = UiKit.NewButton("Close", root, new Vector2(676, 16), new Vector2(44, 38), "X", 20);
            close.onClick.AddListener(delegate { UiKit.PlayClick(); MenuHost.Close(true); });
            UiKit.NewImage("HeaderRule", root, new Vector2(20, 64), new Vector2(700, 1),
                new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.6f));

            // ---- identity
            RectTransform card = MenuHost.Card(root, "Identity", new Vector2(20, 80), new Vector2(404, 330), Lang.Get("chest_name"));
            float iw = 401f;
            _name = UiKit.NewInputField("Name", card, new Vector2(16, 60), new Vector2(iw - 32, 40),
                Lang.Get("chest_name_placeholder"), TMPro.TMP_InputField.ContentType.Standard, 17);
            // Matches the 32-character cut that RPC_Set applies on the owner's side.
            _name.characterLimit = 32;
            _name.onEndEdit.AddListener(delegate { Commit(); });
            MenuHost.Separator(card, 114f, iw);
            MenuHost.Heading(card, "ColorTitle", 122f, iw, Lang.Get("chest_color"));

            // Spreads eight 38-unit swatches across the card's inner width of 369: (401 - 32 -
            // 304) / 7 is about 9.3 units between them.
            float gap = (iw - 32f - PerRow * 38f) / (PerRow - 1);
            Outlines.Clear();
            SwatchRoots.Clear();
            for (int i = 0; i < ChestColors.Count; i++)
            {
                // Copied each iteration so every delegate captures its own index and not the final
                // loop value.
                int index = i;
                // Index 9, for example, lands in column 1 of row 1: x = 16 + 47.3 and y = 154 + 48
                // = 202.
                Vector2 p = new Vector2(16f + (i % PerRow) * (38f + gap), 154f + (i / PerRow) * 48f);
                GameObject o = Swatch(card, p, 38f, ChestColors.UiColor(i), delegate { SetColor(index); }, false);
                Outlines.Add(o);
                // The outline's parent is what Refresh shows or hides when colour is locked.
                SwatchRoots.Add(o.transform.parent.gameObject);
            }

            // Who may not touch them this world. Shown in place of the row.
            _colorLocked = UiKit.NewText("ColorLocked", card, new Vector2(16f, 154f), new Vector2(iw - 32f, 96f),
                Lang.Get("chest_color_locked"), 15f, UiKit.TextDim, TMPro.TextAlignmentOptions.Left, true);

            // The no-paint swatch sits below both rows and is never hidden by the lock, because
            // SetColor allows -1 on unlinked chests.
            float noneY = 256f;
            _noneOutline = Swatch(card, new Vector2(16f, noneY), 38f, new Color(0.12f, 0.10f, 0.08f, 1.0f),
                delegate { SetColor(-1); }, true);
            UiKit.NewText("NoneLabel", card, new Vector2(66f, noneY), new Vector2(240f, 38f),
                Lang.Get("links_none"), 15f, UiKit.TextDim, TMPro.TextAlignmentOptions.Left, false);

            // ---- machines
            RectTransform machines = MenuHost.Card(root, "Machines", new Vector2(440f, 80f), new Vector2(280f, 330f),
                Lang.Get("chest_machines"));
            _machines = UiKit.NewText("Machines", machines, new Vector2(16f, 60f), new Vector2(245f, 250f), string.Empty,
                14, UiKit.TextColor, TMPro.TextAlignmentOptions.TopLeft, true);

            // ---- footer
            UiKit.NewText("Footer", root, new Vector2(20f, 430f), new Vector2(500f, 24f),
                Lang.Get("chest_footer_linked"), 14, UiKit.TextDim, TMPro.TextAlignmentOptions.Left, false);
            UiKit.NewText("Credits", root, new Vector2(520f, 430f), new Vector2(200f, 24f),
                Lang.Format("credits", FireKeeperPlugin.PluginVersion), 13, UiKit.GoldDim, TMPro.TextAlignmentOptions.Right, false);
        }

        /// <summary>
        /// Makes one clickable rounded square and returns its gold outline, hidden until
        /// ShowSelected turns it on. With cross set, the square gets an X label for the no-paint
        /// choice.
        /// </summary>
        private static GameObject Swatch(Transform parent, Vector2 pos, float size, Color color, UnityAction click, bool cross)
        {
            Image img = UiControls.NewRounded("Swatch", parent, pos, new Vector2(size, size), color);
            img.raycastTarget = true;
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            ColorBlock cb = b.colors;
            // A highlight above 1 brightens the swatch on hover, and pressing darkens it.
            cb.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1);
            cb.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1);
            b.colors = cb;
            Navigation nav = b.navigation;
            // Navigation is off, so keyboard or gamepad movement never selects a swatch.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            b.onClick.AddListener(delegate { UiKit.PlayClick(); click(); });
            if (cross) UiKit.NewText("X", img.transform, Vector2.zero, new Vector2(size, size), "X", 18, UiKit.TextDim);
            GameObject outline = UiKit.NewOutline(img.transform, new Vector2(size, size), UiKit.Gold, 3f);
            outline.SetActive(false);
            return outline;
        }

        // index < 0 = no paint. Nothing is drawn here: the chest in the world
        // carries its colour, whoever is looking at it.
        private static void SetColor(int index)
        {
            if (_chest == null || !_chest.IsValid) return;
            // Painting needs a linked chest. Going back to no paint (-1) does not.
            if (index >= 0 && !Chests.IsLinked(_chest.Id))
            {
                LinkController.Message(Lang.Get("chest_color_locked"));
                return;
            }
            if (!LinkController.CanUseChest(_chest, true)) return;
            // Sent as invariant-culture text because the RPC carries strings. RPC_Set parses and
            // clamps it.
            _chest.Send(ChestTracker.KeyColor, index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The outline moves at once. The next Refresh shows whatever value the owner actually
            // stored.
            ShowSelected(index);
        }

        private static void ShowSelected(int index)
        {
            // An in-range index lights exactly one palette outline, and -1 lights only the
            // no-paint one.
            for (int i = 0; i < Outlines.Count; i++) Outlines[i].SetActive(i == index);
            if (_noneOutline != null) _noneOutline.SetActive(index < 0);
        }

        internal static void Refresh()
        {
            ChestTracker c = _chest;
            // Does nothing while the window is hidden, so callers can refresh after any change
            // without checking.
            if (_window == null || c == null || !c.IsValid || !_window.gameObject.activeSelf) return;
            _title.text = c.DisplayName;
            ShowSelected(c.ColorIndex);

            bool linked = Chests.IsLinked(c.Id);
            // Swatches show only for linked chests and the lock text only for unlinked ones.
            // SetActive is called only when the state differs.
            for (int i = 0; i < SwatchRoots.Count; i++)
                if (SwatchRoots[i].activeSelf != linked) SwatchRoots[i].SetActive(linked);
            if (_colorLocked != null && _colorLocked.gameObject.activeSelf == linked)
                _colorLocked.gameObject.SetActive(!linked);

            List<Machine> users = MachineManager.MachinesUsing(c.Id);
            Sb.Length = 0;
            if (users != null)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    Machine m = users[i];
                    if (m == null || !m.IsValid) continue;
                    // A machine that lists this chest in Inputs is shown as drawing from it. Any
                    // other machine using it is shown as filling it.
                    bool inp = m.Inputs.Contains(c.Id);
                    // Each entry gets a bullet coloured by role, a dimmed role word and the
                    // machine name, then a smaller indented status line.
                    Sb.Append(inp ? "<color=#5AFF73>•</color> " : "<color=#FF9A26>•</color> ")
                        .Append("<color=#A89F8F>").Append(Lang.Get(inp ? "chest_as_input" : "chest_as_output")).Append("</color>  ")
                        .Append(m.DisplayName)
                        .Append("\n      <size=12>").Append(MenuHost.StatusText(m.ReadStatus())).Append("</size>\n");
                }
            }
            // When no valid machine was added, the builder is still empty and a dimmed placeholder
            // is shown instead.
            _machines.text = Sb.Length > 0
                ? Sb.ToString()
                : "<color=#A89F8F>" + Lang.Get("chest_machines_none") + "</color>";
        }
    }
}
