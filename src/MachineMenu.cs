/*
 * Builds the interaction window for one machine once, then reuses it, redrawing it from whichever
 * machine is shown. Show stores the machine, builds the window on first use, places it and
 * refreshes it. Refresh reads the machine's links, status, cycle, banks, stock, boosts and
 * options, and rewrites every label, meter and switch from them. Switch and button callbacks check
 * Guard before they send a key and value through Machine.Send. When a switch's check fails, they
 * call Refresh so the switch snaps back to the machine's state. The shared StringBuilder Sb and
 * the TempStock list are scratch space reused by the refresh helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FireKeeper
{
    // The menu behind E on an assembled machine, built and drawn on MenuHost.
    // Production: a Power switch, the live cycle, the ingredient bank (shown
    // when the machine draws one) and the fuel bank, totals, and Reset.
    // Boosts: a strength and one slot per boost; smoke control on machines
    // that can smoke, the safety guard on machines that do damage. Links:
    // stock in the linked chests, autonomy, the linked chests and an Add link
    // button that hands over to LinkController.
    internal static class MachineMenu
    {
        /// <summary>
        /// Filled by BuildBoost in reading order, so slot i sits in column i % 2 and row i / 2.
        /// RefreshBoost updates all four.
        /// </summary>
        static readonly BoostSlot[] SlotsUi = new BoostSlot[Machine.Slots];

        // The window is 972x646; three cards CardGap apart.
        const float CardW = 300f, CardGap = 16f, Margin = 20f;
        const float W = 972f, H = 646f;
        const float CardTop = 80f, CardH = 516f;
        const float OptionY = 340f, OptionH = 86f;
        /// <summary>
        /// Width given to rows and separators inside a card.
        /// </summary>
        const float InnerW = 297f;
        const float Pad = 16f;
        /// <summary>
        /// Full length of every meter; SetBar scales the fill against it.
        /// </summary>
        static readonly float BarW = 265f; // 265 whole pixels
        static readonly Color PaleRed = new Color32(0xE8, 0x8F, 0x84, 0xFF);

        // --- References, built lazily -------------------------------------

        static RectTransform _window;
        static TextMeshProUGUI _title, _status, _cycle, _input, _fuel, _made,
            _mult, _boostHint, _available, _autonomy, _inputs, _outputs, _smokeDesc;
        static Image _statusDot, _cycleFill, _inputFill, _fuelFill;
        static RectTransform _inputRow, _fuelRow, _smokeRow, _safeRow;
        static UiSwitch _power, _smoke, _safe;

        /// <summary>
        /// The machine being shown. It is null while the menu is hidden, which makes Guard and
        /// Refresh do nothing.
        /// </summary>
        static Machine _machine;

        /// <summary>
        /// Drops the references without touching any objects, so the next Show builds a new window.
        /// </summary>
        internal static void Forget()
        {
            _window = null;
            _machine = null;
        }


        internal static void Show(Machine machine)
        {
            _machine = machine;
            // Built on first use only; every later machine reuses the same window.
            if (_window == null) Build();
            _window.gameObject.SetActive(true);
            MenuHost.Place(_window);
            // Runs after activation, because Refresh returns early while the window is inactive.
            Refresh();
        }

        internal static void Hide()
        {
            if (_window != null && _window.gameObject.activeSelf)
                _window.gameObject.SetActive(false);
            // Clearing the machine makes any later callback fail Guard.
            _machine = null;
        }

        // --- Construction --------------------------------------------------

        static void Build()
        {
            _window = MenuHost.NewWindow("FireKeeper_MachineMenu", W, H);
            RectTransform win = _window;

            _title = UiKit.NewText("Title", win, new Vector2(24, 14), new Vector2(480, 40),
                string.Empty, 30, UiKit.Gold, TextAlignmentOptions.Left, false, UiKit.TitleFont);
            // This position is temporary; PlaceStatus moves the dot once the title is known.
            _statusDot = UiControls.NewRounded("Dot", win, new Vector2(220, 27), new Vector2(15, 15), Color.gray);
            _status = UiKit.NewText("Status", win, new Vector2(242, 16), new Vector2(320, 36),
                string.Empty, 22, UiKit.TextColor, TextAlignmentOptions.Left);
            UiKit.NewButton("Close", win, new Vector2(908, 16), new Vector2(44, 38), "X", 20)
                .onClick.AddListener(() => { UiKit.PlayClick(); MenuHost.Close(true); });
            UiKit.NewImage("HeaderRule", win, new Vector2(Margin, 64), new Vector2(932, 1),
                new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.6f));

            RectTransform prod = MenuHost.Card(win, "Production", new Vector2(Margin, CardTop),
                new Vector2(CardW, CardH), Lang.Get("section_production"));
            BuildProduction(prod);
            // The cards sit at x = 20, 336 and 652. The last one ends at 952, which is W minus
            // Margin.
            RectTransform boost = MenuHost.Card(win, "Boost", new Vector2(Margin + (CardW + CardGap), CardTop),
                new Vector2(CardW, CardH), Lang.Get("section_boost"));
            BuildBoost(boost);
            RectTransform links = MenuHost.Card(win, "Links", new Vector2(Margin + (CardW + CardGap) * 2, CardTop),
                new Vector2(CardW, CardH), Lang.Get("section_links"));
            BuildLinks(links);

            // The footer takes 972 − 40 − 220 = 712 px, and the credits fill the remaining 220 px
            // up to the right margin.
            UiKit.NewText("Footer", win, new Vector2(Margin, 608), new Vector2(W - 2 * Margin - 220, 24),
                Lang.Get("menu_footer_one"), 14, UiKit.TextDim, TextAlignmentOptions.Left);
            UiKit.NewText("Credits", win, new Vector2(W - Margin - 220, 608), new Vector2(220, 24),
                Lang.Format("credits", FireKeeperPlugin.PluginVersion), 13, UiKit.GoldDim, TextAlignmentOptions.Right);
        }

        static void BuildProduction(RectTransform c)
        {
            _power = MenuHost.SwitchRow(c, "Power", 60, Lang.Get("power"),
                Lang.Get("power_desc"),
                on =>
                {
                    if (!Guard()) { Refresh(); return; }
                    // The value is inverted: switching Power on sends off = "0".
                    _machine.Send("off", on ? "0" : "1");
                });

            MenuHost.Separator(c, 140, InnerW);
            _cycle = Label(c, "Cycle", 152);
            _cycleFill = Bar(c, new Vector2(Pad, 176), UiKit.Gold, out _);

            // The ingredient bank row shows only when the machine draws one.
            _inputRow = UiKit.NewRect("InputRow", c, new Vector2(0, 198), new Vector2(InnerW, 46));
            _input = Label(_inputRow, "Input", 0);
            _inputFill = Bar(_inputRow, new Vector2(Pad, 24),
                new Color32(0x8F, 0xC7, 0x6A, 0xFF), out _);
            _fuelRow = UiKit.NewRect("FuelRow", c, new Vector2(0, 248), new Vector2(InnerW, 46));
            _fuel = Label(_fuelRow, "Fuel", 0);
            _fuelFill = Bar(_fuelRow, new Vector2(Pad, 24),
                new Color32(0xE8, 0x8A, 0x3C, 0xFF), out _);

            MenuHost.Separator(c, 306, InnerW);
            _made = UiKit.NewText("Made", c, new Vector2(Pad, 318), new Vector2(BarW, 30),
                string.Empty, 19, UiKit.TextColor, TextAlignmentOptions.Left);
            UiKit.NewButton("Reset", c, new Vector2(Pad, 461), new Vector2(BarW, 38), Lang.Get("reset"), 15)
                .onClick.AddListener(() =>
                {
                    UiKit.PlayClick();
                    if (Guard()) _machine.Send("reset", string.Empty);
                });
        }

        static void BuildBoost(RectTransform c)
        {
            // Two columns and two rows of 88px slots, centered in the card.
            _mult = UiKit.NewText("Mult", c, new Vector2(131, 10), new Vector2(150, 32), string.Empty,
                20, UiKit.Gold, TextAlignmentOptions.Right, false, UiKit.TitleFont);
            // (297 − 194) / 2 = 51.5, so the slots start at x 51.5 and 157.5, and the rows start
            // at y 62 and 180.
            float x = (InnerW - (88f + 106f)) / 2f;
            for (int i = 0; i < Machine.Slots; i++)
            {
                float dx = x + (i % 2) * 106f;
                float dy = 62 + (i / 2) * 118f;
                SlotsUi[i] = BoostSlot.Create(c, new Vector2(dx, dy), 88, i);
            }
            // Placed at y 300, below the second slot row, which ends at 180 + 88 = 268.
            _boostHint = UiKit.NewText("Hint", c, new Vector2(Pad, 300), new Vector2(BarW, 40), string.Empty,
                13, UiKit.TextDim, TextAlignmentOptions.TopLeft, true);

            _smokeRow = UiKit.NewRect("SmokeRow", c, new Vector2(0, OptionY),
                new Vector2(InnerW, OptionH));
            MenuHost.Separator(_smokeRow, 0, InnerW);
            _smoke = MenuHost.SwitchRow(_smokeRow, "Smoke", 10,
                Lang.Get("smoke_cut"), string.Empty,
                cut =>
                {
                    if (!Guard()) { Refresh(); return; }
                    int n = _machine.ActiveCatalysts;
                    // Cutting smoke is refused while boosts are enabled and more catalysts are
                    // active than allowed. For example, 3 active with a limit of 2 shows the
                    // message and reverts the switch.
                    if (cut && Settings.BoostEnabled && n > Settings.NoSmokeMaxBoosts)
                    {
                        LinkController.Message(Lang.Format("smoke_locked", n, Settings.NoSmokeMaxBoosts));
                        Refresh();
                        return;
                    }
                    // Also inverted: a cut sends smoke = "0".
                    _machine.Send("smoke", cut ? "0" : "1");
                });
            // Depends on SwitchRow having created a child named SmokeDesc under this row.
            _smokeDesc = _smokeRow.Find("SmokeDesc").GetComponent<TextMeshProUGUI>();

            // The safety guard takes the same place as smoke; RefreshSmoke
            // moves it below the smoke row when both show.
            _safeRow = UiKit.NewRect("SafeRow", c, new Vector2(0, OptionY),
                new Vector2(InnerW, OptionH));
            MenuHost.Separator(_safeRow, 0, InnerW);
            _safe = MenuHost.SwitchRow(_safeRow, "Safe", 10,
                Lang.Get("safe_title"),
                Lang.Format("safe_desc", Machine.SafeExtraSeconds.ToString("0", CultureInfo.InvariantCulture)),
                on =>
                {
                    if (!Guard()) { Refresh(); return; }
                    _machine.Send("safe", on ? "1" : "0");
                });
        }

        static void BuildLinks(RectTransform c)
        {
            MenuHost.Heading(c, "AvailableTitle", 58, InnerW, Lang.Get("section_available"));
            _available = UiKit.NewText("Available", c, new Vector2(Pad, 86), new Vector2(BarW, 68), string.Empty,
                16, UiKit.TextColor, TextAlignmentOptions.TopLeft, true);
            _autonomy = UiKit.NewText("Autonomy", c, new Vector2(Pad, 158), new Vector2(BarW, 22), string.Empty,
                15, UiKit.Gold, TextAlignmentOptions.Left);
            MenuHost.Separator(c, 190, InnerW);
            _inputs = UiKit.NewText("Inputs", c, new Vector2(Pad, 204), new Vector2(BarW, 28), string.Empty,
                17, UiKit.TextColor, TextAlignmentOptions.Left);
            _outputs = UiKit.NewText("Outputs", c, new Vector2(Pad, 238), new Vector2(BarW, 28), string.Empty,
                17, UiKit.TextColor, TextAlignmentOptions.Left);
            UiKit.NewButton("Link", c, new Vector2(Pad, 461), new Vector2(BarW, 38), Lang.Get("btn_link"), 16)
                .onClick.AddListener(() =>
                {
                    UiKit.PlayClick();
                    // The machine is kept in a local before the menu closes, so the link session
                    // receives this machine.
                    Machine m = _machine;
                    MenuHost.Close(true);
                    LinkController.StartSession(m);
                });
        }

        // Hangs after the title so the dot sits just right of whatever the
        // title's width came to.
        static void PlaceStatus()
        {
            // The width is capped at the title box, so a 200 px title puts the dot at 24 + 200 +
            // 22 = 246 and the status at 269.
            float title = Mathf.Min(_title.GetPreferredValues(_title.text).x, _title.rectTransform.sizeDelta.x);
            float dot = 24 + title + 22;
            // The y values are negated here, unlike the positive offsets passed at construction.
            _statusDot.rectTransform.anchoredPosition = new Vector2(dot, -27);
            _status.rectTransform.anchoredPosition = new Vector2(dot + 23, -16);
        }

        // --- Reusable bits --------------------------------------------------

        // Ingredient and fuel names can run long: the label shrinks instead
        // of overflowing the bar's width.
        static TextMeshProUGUI Label(Transform parent, string name, float y)
        {
            TextMeshProUGUI t = UiKit.NewText(name, parent, new Vector2(Pad, y), new Vector2(BarW, 22),
                string.Empty, 15, UiKit.TextColor, TextAlignmentOptions.Left);
            // Long names shrink to as small as 11 pt instead of overflowing.
            t.enableAutoSizing = true;
            t.fontSizeMin = 11;
            t.fontSizeMax = 15;
            return t;
        }

        // One meter: a dark rounded track with a colored rounded fill.
        static Image Bar(Transform parent, Vector2 pos, Color color, out RectTransform track)
        {
            Image bar = UiControls.NewRounded("Bar", parent, pos, new Vector2(BarW, 10), UiControls.TrackOff);
            track = bar.rectTransform;
            // The fill starts at zero width as a child of the track, so SetBar only has to change
            // its size.
            return UiControls.NewRounded("Fill", bar.transform, Vector2.zero, new Vector2(0, 10), color);
        }

        // A meter that never drops under its height, so the rounding
        // survives a value close to zero; hidden while the value is shorter
        // than half its height.
        static void SetBar(Image fill, float ratio)
        {
            // The fill's height, 10, serves as both the minimum width and the threshold. For
            // example, a ratio of 0.01 gives 2.65 px and is hidden, 0.03 gives 7.95 px and is
            // drawn at 10, and 0.5 gives 132.5.
            float radius = fill.rectTransform.sizeDelta.y;
            float w = Mathf.Clamp01(ratio) * BarW;
            fill.enabled = w >= radius * 0.5f;
            fill.rectTransform.sizeDelta = new Vector2(Mathf.Max(w, radius), radius);
        }

        /// <summary>
        /// Returns false silently when no valid machine is shown. When editing is denied, it shows
        /// the access message before returning false.
        /// </summary>
        static bool Guard()
        {
            if (_machine == null || !_machine.IsValid) return false;
            if (LinkController.CanEdit(_machine)) return true;
            LinkController.Message(Lang.Get("access_denied"));
            return false;
        }

        // --- Refresh ---------------------------------------------------------

        internal static void Refresh()
        {
            Machine m = _machine;
            if (_window == null || m == null || !m.IsValid || !_window.gameObject.activeSelf) return;
            // Links are re-read first so that the stock and link lines below see current chest
            // lists.
            m.ReadLinks(false);

            // PlaceStatus reruns only when the title text actually changes.
            if (_title.text != m.DisplayName)
            {
                _title.text = m.DisplayName;
                PlaceStatus();
            }
            MachineStatus st = m.ReadStatus();
            _status.text = MenuHost.StatusText(st);
            _statusDot.color = MenuHost.StatusColor(st);

            _power.SetWithoutNotify(!m.IsOff, false);

            // The cycle names the next product and, while active, the time
            // left: the remaining seconds divided by the power factor.
            float sec = Mathf.Max(0.01f, m.SecPerProduct);
            float bakeTimer = m.BakeTimer;
            GameObject nextProduct = m.NextProduct;
            bool active = m.IsActive;
            _cycle.text = (nextProduct != null
                ? MenuHost.ItemName(nextProduct.name) : Lang.Get("cycle"))
                + (active ? "   <color=#A89F8F>"
                + MenuHost.Duration((sec - bakeTimer) / m.PowerFactor) + "</color>" : string.Empty);
            SetBar(_cycleFill, active ? bakeTimer / sec : 0f);

            _inputRow.gameObject.SetActive(m.UsesInput);
            if (m.UsesInput)
            {
                // Names the queued ingredient, else the only one the machine
                // takes, else a generic label.
                string mats = m.QueuedOre;
                string label = mats.Length > 0 ? MenuHost.ItemName(mats)
                    : m.Conversions.Count == 1 ? MenuHost.ItemName(FirstKey(m))
                    : Lang.Get("input");
                _input.text = label + " : " + m.QueueSize + " / " + m.MaxOre;
                // A MaxOre of zero shows an empty meter instead of dividing.
                SetBar(_inputFill, m.MaxOre > 0 ? (float)m.QueueSize / m.MaxOre : 0f);
            }
            _fuelRow.gameObject.SetActive(m.UsesFuel);
            if (m.UsesFuel)
            {
                // Fuel is shown floored, so 3.7 reads 3.
                _fuel.text = MenuHost.ItemName(m.FuelPrefab) + " : " + Mathf.FloorToInt(m.Fuel) + " / " + m.MaxFuel;
                SetBar(_fuelFill, m.MaxFuel > 0 ? m.Fuel / m.MaxFuel : 0f);
            }
            // N0 groups thousands in the player's culture, for example 12,345.
            _made.text = Lang.Format("made",
                m.Made.ToString("N0", CultureInfo.CurrentCulture));

            RefreshStock(m, sec);
            RefreshBoost(m);
            RefreshSmoke(m);

            _inputs.text = ChestCount("#5AFF73", Lang.Get("links_inputs"), m.Inputs, null);
            _outputs.text = ChestCount("#FF9A26", Lang.Get("links_outputs"), m.Outputs, m.NextProduct);
        }

        /// <summary>
        /// Returns the first key in the dictionary's enumeration order, or an empty string when
        /// there are no keys.
        /// </summary>
        static string FirstKey(Machine m)
        {
            foreach (string k in m.Conversions.Keys) return k;
            return string.Empty;
        }

        // Ingredient and fuel stock across the input chests, and the
        // projected autonomy in seconds.
        static readonly List<KeyValuePair<string, int>> TempStock = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Only ingredients with a positive count enter TempStock. It is cleared again after use.
        /// </summary>
        static void RefreshStock(Machine m, float sec)
        {
            TempStock.Clear();
            int ing = 0;
            if (m.Inputs.Count > 0)
                foreach (string k in m.Conversions.Keys)
                {
                    int n = Chests.Total(m.Inputs, k);
                    if (n > 0) { TempStock.Add(new KeyValuePair<string, int>(k, n)); ing += n; }
                }
            // Chest fuel counts only when the machine burns fuel, has a fuel prefab and has input
            // chests; otherwise it is 0.
            int fuel = m.UsesFuel && m.FuelPrefab != null && m.Inputs.Count > 0
                ? Chests.Total(m.Inputs, m.FuelPrefab) : 0;

            // Sb is shared with ChestCount, so each use starts by clearing it.
            Sb.Length = 0;
            if (m.UsesInput)
            {
                // Prefers the machine's single accepted ingredient, then the single one in stock,
                // then a generic label.
                string label = m.Conversions.Count == 1 ? MenuHost.ItemName(FirstKey(m))
                    : TempStock.Count == 1 ? MenuHost.ItemName(TempStock[0].Key) : Lang.Get("input");
                Sb.Append(label).Append(" : <color=#FFC061>").Append(ing).Append("</color>");
            }
            if (m.UsesFuel && m.FuelPrefab != null)
            {
                if (Sb.Length > 0) Sb.Append('\n');
                Sb.Append(MenuHost.ItemName(m.FuelPrefab)).Append(" : <color=#FFC061>").Append(fuel).Append("</color>");
            }
            // Windmills and spinning wheels note the reserved share of seeds.
            if (m.Inputs.Count > 0 && (m.Kind == MachineKind.Windmill || m.Kind == MachineKind.SpinningWheel) && Settings.SeedReserve > 0)
                Sb.Append("\n<size=13><color=#A89F8F>").Append(Lang.Format("seed_reserved", Settings.SeedReserve)).Append("</color></size>");
            _available.text = m.Inputs.Count > 0 ? Sb.ToString()
                : "<color=#A89F8F>" + Lang.Get("available_none") + "</color>";

            TempStock.Clear();
            // An input machine can run its queued items plus the chest stock. A fuel-only machine
            // is limited by fuel alone, and anything else gets 0. For example, fuel 3 plus 7 in
            // chests at 2 per product caps 8 input cycles at 5. Then with sec 30, a timer of 10
            // and power 2, autonomy is (150 − 10) / 2 = 70 s.
            float cycles = m.UsesInput ? m.QueueSize + ing : m.UsesFuel ? float.MaxValue : 0f;
            if (m.UsesFuel) cycles = Mathf.Min(cycles, (m.Fuel + fuel) / m.FuelPerProduct);
            // ... divided by the live power factor, the same one the cycle
            // divides by.
            float autonomy = m.Station != null
                // An oven's count is its projected cooking.
                ? m.OvenAutonomy(ing, fuel)
                : (cycles * sec - m.BakeTimer) / m.PowerFactor;
            _autonomy.text = Lang.Format("autonomy", MenuHost.Duration(autonomy));
        }

        // Boost slots, the strength readout and the hint under them.
        static readonly StringBuilder Sb = new StringBuilder(256);
        static void RefreshBoost(Machine m)
        {
            int cap = m.BoostSlots;
            int live = m.ActiveCatalysts;
            bool boostable = m.CanBoost;
            // The hint names the machine's own catalyst.
            string cat = m.CatalystPrefab;
            Sprite icon = MenuHost.ItemIcon(cat);
            // Slots are drawn idle when the status is not Running or the current product gets no
            // bonus.
            bool idle = m.ReadStatus() != MachineStatus.Running || m.CurrentIsNoBonus;

            // Live catalysts are capped at the slot count, so 6 active with 4 slots shows the
            // multiplier for 4, formatted like ×1.5 or ×2.
            _mult.text = boostable
                ? "×" + Settings.BoostMultiplier(Mathf.Min(live, cap)).ToString("0.#", CultureInfo.InvariantCulture)
                : string.Empty;
            int running = m.RunningCatalyst;
            for (int i = 0; i < Machine.Slots; i++)
                SlotsUi[i].Set(boostable, i < cap, icon, m.CatalystTime(i),
                    Settings.BoostSeconds, i == running, idle);

            // The hint reads the machine's real state.
            bool never = m.Kind == MachineKind.Oven;
            bool boostOff = !never && !Settings.BoostEnabled;
            _boostHint.color = boostOff ? PaleRed : UiKit.TextDim;
            _boostHint.text = never ? Lang.Get("boost_never_oven")
                : boostOff ? Lang.Get("boost_disabled")
                : boostable ? Lang.Format("boost_hint_one", MenuHost.ItemName(cat), Mathf.RoundToInt(Settings.BoostSeconds / 60f))
                : Lang.Get("boost_none");
        }

        // Smoke control on machines that can smoke; the safety guard on
        // machines that do damage, below the smoke row when both show.
        static void RefreshSmoke(Machine m)
        {
            _safeRow.gameObject.SetActive(m.HasDamage);
            if (m.HasDamage)
            {
                // With both rows shown, the safety row drops to y −426 (340 + 86); alone, it sits
                // at −340.
                _safeRow.anchoredPosition = new Vector2(0, -(m.HasSmoke ? OptionY + OptionH : OptionY));
                _safe.SetWithoutNotify(m.Safe, false);
            }
            _smokeRow.gameObject.SetActive(m.HasSmoke);
            if (!m.HasSmoke) return;
            // The switch shows SmokeOff, so "on" means smoke is cut.
            _smoke.SetWithoutNotify(m.SmokeOff, false);
            _smokeDesc.text = Lang.Format("smoke_desc", Settings.NoSmokeMaxBoosts);
        }

        /// <summary>
        /// Builds one line: a colored bullet, the label, then either "none" or a chest count. The
        /// input line passes a null product, so it can never show the full tag.
        /// </summary>
        static string ChestCount(string color, string label, List<long> ids, GameObject product)
        {
            Sb.Length = 0;
            Sb.Append("<color=").Append(color).Append(">\u2022</color> ")
              .Append(label).Append(" : ");
            if (ids.Count == 0)
                return Sb.Append("<color=#A89F8F>").Append(Lang.Get("links_none")).Append("</color>").ToString();

            Sb.Append("<color=#FFC061>").Append(ids.Count).Append("</color> ")
              .Append(Lang.Get(ids.Count == 1 ? "chest_one" : "chest_many"));
            int away = 0;
            bool haveProduct = product != null;
            for (int i = 0; i < ids.Count; i++)
            {
                if (Chests.Get(ids[i]) == null) away++;
                // The full tag appears only when every linked chest is full for the product. It
                // takes precedence over the count of chests that Chests.Get does not return.
                if (haveProduct && !Chests.IsFullFor(ids[i], product)) haveProduct = false;
            }
            if (haveProduct) Sb.Append("  <color=#F2A33A>(").Append(Lang.Get("link_full")).Append(")</color>");
            else if (away > 0) Sb.Append("  <color=#A89F8F>(").Append(away).Append(' ').Append(Lang.Get("link_unloaded")).Append(")</color>");
            return Sb.ToString();
        }
    }
}
