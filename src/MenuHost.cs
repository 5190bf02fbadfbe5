/*
 * Hosts the machine and chest windows inside the game's inventory screen and ties their lifetime
 * to it. OpenMachine and OpenChest store the target, and Request either shows the window at once
 * or opens the inventory and leaves a one-second pending request for Update to finish. Update,
 * called every frame, closes the window when the inventory hides or the target turns invalid, and
 * otherwise refreshes the visible menu four times a second. Close and OnInventoryHidden share a
 * re-entry flag, and the crafting panels stay hidden while a window is open. The file also holds
 * layout helpers, window placement and dragging, catalyst insertion and cached item names and
 * icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FireKeeper
{
    /// <summary>
    /// The groundwork : opening the machine inside Valheim's own inventory window,
    /// taking keys, tearing the panels down again when it closes.
    /// </summary>
    internal static class MenuHost
    {
        internal enum Kind { None, Machine, Chest }

        internal static Kind Open { get; private set; } = Kind.None;
        internal static Machine CurrentMachine;
        internal static ChestTracker CurrentChest;

        /// <summary>
        /// True only when this code opened the inventory itself, so Close hides the inventory only
        /// in that case.
        /// </summary>
        private static bool _openedInventory;
        /// <summary>
        /// Negative means no request is pending. Otherwise it holds the unscaled time after which
        /// the request is dropped.
        /// </summary>
        private static float _pendingUntil = -1f;
        private static Kind _pendingKind = Kind.None;
        private static float _nextRefresh;
        /// <summary>
        /// Set while Close hides the inventory, so a hide notice arriving during that call returns
        /// early instead of re-entering Close.
        /// </summary>
        private static bool _closing;

        /// <summary>
        /// Holds the groups this code made invisible. Its being non-empty also marks the panels as
        /// already hidden.
        /// </summary>
        private static readonly List<CanvasGroup> HiddenGroups = new List<CanvasGroup>();

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItemRef =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventoryRef =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmountRef =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        /// <summary>
        /// Bound to the inventory GUI's private SetupDragItem. Passing a null item and inventory
        /// ends the drag preview.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItemFn =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem", (Type[])null, (Type[])null), null, true);

        internal static bool IsOpen { get { return Open != Kind.None; } }
        internal static bool IsTyping { get { return Open == Kind.Chest && ChestMenu.IsTyping; } }

        // --------------------- opening --------------------------------------

        internal static void OpenMachine(Machine machine)
        {
            // A null or invalid target is ignored, and whatever is currently open stays as it is.
            if (machine == null || !machine.IsValid) return;
            CurrentMachine = machine;
            CurrentChest = null;
            Request(Kind.Machine);
        }

        internal static void OpenChest(ChestTracker chest)
        {
            if (chest == null || !chest.IsValid) return;
            CurrentChest = chest;
            CurrentMachine = null;
            Request(Kind.Chest);
        }

        /// <summary>
        /// Positions in window space, keyed by the window GameObject's name. OnEndDrag writes them
        /// and Place reads them.
        /// </summary>
        internal static readonly Dictionary<string, Vector2> Offsets = new Dictionary<string, Vector2>();

        /// <summary>
        /// If the inventory is already visible, the window is shown at once. Otherwise the
        /// inventory is opened and the request is parked. Example: a request at unscaled time 100.0
        /// is given until 101.0, and Update shows the window as soon as the inventory becomes
        /// visible.
        /// </summary>
        private static void Request(Kind kind)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;

            if (InventoryGui.IsVisible()) { Show(kind); return; }

            _pendingKind = kind;
            _pendingUntil = Time.unscaledTime + 1f;
            _openedInventory = true;
            gui.Show(null, 1);
        }

        private static void Show(Kind kind)
        {
            // The other menu is hidden before Open changes, so only one window is ever up. Setting
            // _nextRefresh to 0 makes the next Update refresh at once.
            HideOther(kind);
            Open = kind;
            HideCraftingPanels();

            if (kind == Kind.Machine) MachineMenu.Show(CurrentMachine);
            else ChestMenu.Show(CurrentChest);
            _nextRefresh = 0f;
        }

        private static void HideOther(Kind keep)
        {
            if (keep != Kind.Machine) MachineMenu.Hide();
            if (keep != Kind.Chest) ChestMenu.Hide();
        }

        // --------------------- closing --------------------------------------

        internal static void Close(bool closeInventory = true)
        {
            // Does nothing when nothing is open or pending, so repeated closes are harmless.
            if (Open == Kind.None && _pendingUntil < 0f) return;

            // Chest input is committed before the menus are hidden, so a half-typed value is not
            // lost.
            ChestMenu.Commit();
            MachineMenu.Hide();
            ChestMenu.Hide();

            Open = Kind.None;
            _pendingUntil = -1f;
            RestoreCraftingPanels();

            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);

            // The flag is read and reset before the inventory is hidden, so a nested close cannot
            // hide it a second time.
            bool opened = _openedInventory;
            _openedInventory = false;

            if (closeInventory && opened && InventoryGui.IsVisible() && !_closing)
            {
                _closing = true;
                try { InventoryGui.instance.Hide(); }
                finally { _closing = false; }
            }

            CurrentMachine = null;
            CurrentChest = null;
        }

        internal static void OnInventoryHidden()
        {
            // The inventory is already going away, so Close is told not to hide it.
            if (_closing) return;
            Close(false);
        }

        /// <summary>
        /// A new inventory GUI starts from scratch. Open and pending state are reset, the
        /// hidden-group list is emptied without restoring anything, and the menus and LinkPanel are
        /// told to Forget.
        /// </summary>
        internal static void OnInventoryAwake()
        {
            Open = Kind.None;
            _pendingUntil = -1f;
            _openedInventory = false;
            HiddenGroups.Clear();
            MachineMenu.Forget();
            ChestMenu.Forget();
            LinkPanel.Forget();
        }

        // --------------------- le confort ------------------------------------

        private static void HideCraftingPanels()
        {
            // If the list is non-empty the panels are already hidden, so moving from a machine to
            // a chest adds no duplicate entries.
            if (HiddenGroups.Count > 0) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            HidePanel(gui.m_crafting);
            HidePanel(gui.m_info);
        }

        /// <summary>
        /// Alpha 0 with interaction and raycasts off keeps the panel in the layout but invisible
        /// and unclickable. An existing CanvasGroup is reused when there is one.
        /// </summary>
        private static void HidePanel(RectTransform panel)
        {
            if (panel == null) return;
            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            if (group == null) group = panel.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            HiddenGroups.Add(group);
        }

        private static void RestoreCraftingPanels()
        {
            foreach (CanvasGroup group in HiddenGroups)
            {
                // Groups destroyed meanwhile compare equal to null in Unity and are skipped.
                if (group == null) continue;
                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
            HiddenGroups.Clear();
        }

        // --------------------- updates --------------------------------------

        internal static void Update()
        {
            if (_pendingUntil > 0f)
            {
                if (InventoryGui.IsVisible()) { _pendingUntil = -1f; Show(_pendingKind); }
                else if (Time.unscaledTime > _pendingUntil) { _pendingUntil = -1f; _openedInventory = false; }
            }

            if (Open == Kind.None) return;

            // The inventory was closed by other means, so only this window's state is torn down.
            if (!InventoryGui.IsVisible()) { Close(false); return; }

            // If the target is gone, a full Close also hides the inventory when this code opened
            // it.
            if (Open == Kind.Machine && (CurrentMachine == null || !CurrentMachine.IsValid)) { Close(); return; }
            if (Open == Kind.Chest && (CurrentChest == null || !CurrentChest.IsValid)) { Close(); return; }

            // Entrée valide la saisie en cours,
            // sans que le pointeur ait à quitter le panneau pour tout valider.
            if (Open == Kind.Chest && ChestMenu.IsTyping && ZInput.GetKeyDown(KeyCode.Return, false))
                ChestMenu.Commit();

            // Refreshes are held to one every 0.25 s of unscaled time.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            if (Open == Kind.Machine) MachineMenu.Refresh();
            else ChestMenu.Refresh();
        }

        // --------------------- scaffolding ----------------------------------

        internal static RectTransform NewWindow(string name, float w, float h)
        {
            // The window is parented to the root canvas when there is one, or else to the
            // inventory GUI itself. It starts inactive and centred.
            InventoryGui gui = InventoryGui.instance;
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            Transform root = canvas != null ? canvas.rootCanvas.transform : gui.transform;
            GameObject host = new GameObject(name, typeof(RectTransform), typeof(Image));
            host.SetActive(false);
            RectTransform window = host.GetComponent<RectTransform>();
            window.SetParent(root, false);

            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            window.sizeDelta = new Vector2(w, h);
            UiKit.StylePanel(host.GetComponent<Image>());
            // ignoreParentGroups keeps the window visible and interactive even when a parent
            // CanvasGroup fades or locks its children.
            host.AddComponent<CanvasGroup>().ignoreParentGroups = true;

            // La bandeau que l'on tient, le cadre entier avec. On ne force rien :
            // il reste à sa place, il ne revient pas s'épingler en haut à gauche.
            Image handle = UiKit.NewImage("DragHandle", window, Vector2.zero, new Vector2(w, 64f), new Color(0f, 0f, 0f, 0f));
            // This transparent w by 64 strip is the only part that carries WindowDrag, so drags
            // elsewhere do not move the window.
            handle.raycastTarget = true;
            handle.gameObject.AddComponent<WindowDrag>().Window = window;

            return window;
        }

        internal static void Place(RectTransform window)
        {
            // On garde l'endroit où la personne l'a mis.
            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);

            // Scaling comes first, because Clamp uses the window's localScale to find the room
            // left for moving.
            window.localScale = Vector3.one * FitScale(window, 0.96f, 0.94f);

            Vector2 offset;
            // When no offset is stored, TryGetValue leaves it at zero, so the window opens
            // centred.
            Offsets.TryGetValue(window.name, out offset);
            window.anchoredPosition = WindowDrag.Clamp(window, offset);
            window.SetAsLastSibling();
        }

        /// <summary>
        /// Takes the user's setting clamped to 0.5..2 and shrinks it so the scaled window fits in
        /// maxW and maxH of the parent. Example: setting 1.5, a 1920x1080 parent and a 1000x800
        /// window give limits 1.84 and 1.27, so the result is 1.27. The result never goes below
        /// 0.4.
        /// </summary>
        private static float FitScale(RectTransform window, float maxW, float maxH)
        {
            // Le réglage de la personne, réduit si la fenêtre dépasse l'écran.
            float scale = Mathf.Clamp(FireKeeperPlugin.WindowScale.Value, 0.5f, 2f);
            RectTransform canvas = window.parent as RectTransform;
            if (canvas != null && canvas.rect.width > 0f && canvas.rect.height > 0f)
            {
                Vector2 raw = window.sizeDelta;
                scale = Mathf.Min(scale, canvas.rect.width * maxW / raw.x, canvas.rect.height * maxH / raw.y);
            }
            return Mathf.Max(0.4f, scale);
        }

        internal static RectTransform Card(Transform parent, string name, Vector2 pos, Vector2 size, string title)
        {
            RectTransform card = UiKit.NewFrame(name, parent, pos, size, new Color(0.04f, 0.03f, 0.02f, 0.88f));
            UiKit.NewText("Title", card, new Vector2(16f, 10f), new Vector2(size.x - 32f, 32f), title,
                22f, UiKit.Gold, TextAlignmentOptions.Left, false, UiKit.TitleFont);
            // The separator sits 48 px down, just under the 32 px title that starts at 10.
            Separator(card, 48f, size.x - 3f);
            return card;
        }

        internal static void Separator(Transform parent, float y, float width)
        {
            UiKit.NewImage("Separator", parent, new Vector2(16f, y), new Vector2(width - 32f, 1f),
                new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.45f));
        }

        internal static TextMeshProUGUI Heading(Transform parent, string name, float y, float width, string text)
        {
            return UiKit.NewText(name, parent, new Vector2(16f, y), new Vector2(width - 32f, 24f), text,
                17f, UiKit.TextColor, TextAlignmentOptions.Left);
        }

        internal static UiSwitch SwitchRow(Transform parent, string name, float y, string title, string description, Action<bool> changed)
        {
            // The parent must be a RectTransform, because its sizeDelta width sets the columns.
            // The text takes width - 112, and the switch sits 82 px from the right edge.
            float width = ((RectTransform)parent).sizeDelta.x;
            UiKit.NewText(name + "Title", parent, new Vector2(16f, y), new Vector2(width - 112f, 28f), title,
                19f, UiKit.TextColor, TextAlignmentOptions.Left);
            TextMeshProUGUI label = UiKit.NewText(name + "Desc", parent, new Vector2(16f, y + 30f), new Vector2(width - 112f, 46f), description,
                13f, UiKit.TextDim, TextAlignmentOptions.TopLeft, true);
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = 13f;
            return UiControls.NewSwitch(name + "Switch", parent, new Vector2(width - 82f, y + 2f), changed);
        }

        // --------------------- dropping an object in ------------------------

        internal static ItemDrop.ItemData DragItem
        {
            get
            {
                // Reads the GUI's private drag field and gives null when there is no inventory
                // GUI.
                return InventoryGui.instance != null ? DragItemRef(InventoryGui.instance) : null;
            }
        }

        // Lâcher l'objet là où l'on se trouve : le prendre et appuyer sur E.
        internal static void DropDragged()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            ItemDrop.ItemData item = DragItemRef(gui);
            Inventory from = DragInventoryRef(gui);
            if (item == null || from == null) return;

            int taken = InsertCatalyst(item, from, 1);
            if (!from.ContainsItem(item) || item.m_stack <= 0)
            {
                // L'objet a fondu entièrement : on referme juste l'aperçu.
                SetupDragItemFn(gui, null, null, 1);
                return;
            }
            if (taken > 0)
            {
                // Il en reste : l'aperçu suit la quantité restante.
                SetupDragItemFn(gui, item, from, Mathf.Clamp(DragAmountRef(gui), 1, item.m_stack));
            }
        }

        /// <summary>
        /// Claims the click only when a machine is open, the grid is the local player's inventory
        /// and the item is that machine's catalyst. In that case it returns true even if the
        /// insertion is refused with a message.
        /// </summary>
        internal static bool ShiftClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (Open != Kind.Machine || CurrentMachine == null || item == null) return false;
            Player player = Player.m_localPlayer;
            if (player == null || grid == null || grid.GetInventory() != player.GetInventory()) return false;
            if (item.m_dropPrefab == null || item.m_dropPrefab.name != CurrentMachine.CatalystPrefab) return false;

            InsertCatalyst(item, player.GetInventory(), 1);
            return true;
        }

        /// <summary>
        /// The checks run in order: machine valid, edit rights, a catalyst defined, the item
        /// matching it, then a free slot, each failure showing its own message. The count is
        /// min(free, amount, stack), so 3 free slots, amount 1 and a stack of 20 give 1. The "cat"
        /// message is sent only after RemoveItem succeeds, and the number inserted is returned.
        /// </summary>
        private static int InsertCatalyst(ItemDrop.ItemData item, Inventory from, int amount)
        {
            Machine machine = CurrentMachine;
            if (machine == null || !machine.IsValid) return 0;
            if (!LinkController.CanEdit(machine)) { LinkController.Message(Lang.Get("access_denied")); return 0; }

            string prefab = machine.CatalystPrefab;
            if (string.IsNullOrEmpty(prefab)) { LinkController.Message(Lang.Get("boost_none")); return 0; }
            if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefab)
            {
                LinkController.Message(Lang.Format("boost_wrong", ItemName(prefab)));
                return 0;
            }

            int free = machine.BoostSlots - machine.ActiveCatalysts;
            if (free <= 0) { LinkController.Message(Lang.Get("boost_full")); return 0; }

            int count = Mathf.Min(free, Mathf.Min(amount, item.m_stack));
            if (count <= 0 || !from.RemoveItem(item, count)) return 0;

            machine.Send("cat", count.ToString(CultureInfo.InvariantCulture));
            UiKit.PlayClick();
            LinkController.Message(Lang.Format("boost_added", count));
            MachineMenu.Refresh();
            return count;
        }

        // --------------------- small presentation helpers -------------------

        private static readonly Dictionary<string, string> NameCache = new Dictionary<string, string>();
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Falls back to the prefab name when the prefab, its ItemDrop or Localization is missing.
        /// That fallback is cached too, until ClearCaches.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return string.Empty;
            string cached;
            if (NameCache.TryGetValue(prefab, out cached)) return cached;
            string value = prefab;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && Localization.instance != null) value = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            NameCache[prefab] = value;
            return value;
        }

        internal static Sprite ItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite cached;
            // A cached null counts as a miss, so the lookup is tried again.
            if (IconCache.TryGetValue(prefab, out cached) && cached != null) return cached;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Sprite icon = drop != null ? drop.m_itemData.GetIcon() : null;
            IconCache[prefab] = icon;
            return icon;  // on ne retient pas les icônes introuvables : elles peuvent arriver plus tard
        }

        internal static void ClearCaches()
        {
            NameCache.Clear();
            IconCache.Clear();
        }

        internal static string StatusText(MachineStatus s)
        {
            switch (s)
            {
                case MachineStatus.Running: return "<color=#7CDB6A>" + Lang.Get("status_running") + "</color>";
                case MachineStatus.Waiting: return "<color=#E8C95A>" + Lang.Get("status_waiting") + "</color>";
                case MachineStatus.OutputFull: return "<color=#F2A33A>" + Lang.Get("status_outputfull") + "</color>";
                case MachineStatus.Off: return "<color=#E0614F>" + Lang.Get("status_off") + "</color>";
                case MachineStatus.Unloaded: return "<color=#A0A0A0>" + Lang.Get("status_unloaded") + "</color>";
                // Any state not listed above, Unloaded included, shows this text.
                default: return "<color=#A0A0A0>" + Lang.Get("status_nolinks") + "</color>";
            }
        }

        internal static Color StatusColor(MachineStatus s)
        {
            switch (s)
            {
                case MachineStatus.Running: return new Color32(124, 219, 106, 255);
                case MachineStatus.Waiting: return new Color32(232, 201, 90, 255);
                case MachineStatus.OutputFull: return new Color32(242, 163, 58, 255);
                case MachineStatus.Off: return new Color32(224, 97, 79, 255);
                // Unloaded and any state not listed get the grey here.
                default: return new Color32(160, 160, 160, 255);
            }
        }

        /// <summary>
        /// Rounds seconds up and drops lower units once a larger one applies. Examples: 45 gives
        /// "45 s", 119 gives "1 min", and 3725 gives 62 minutes, shown as "1 h 02 min". Values that
        /// are non-positive, infinite or NaN give the autonomy_none text.
        /// </summary>
        internal static string Duration(float seconds)
        {
            if (seconds <= 0f || float.IsInfinity(seconds) || float.IsNaN(seconds)) return Lang.Get("autonomy_none");
            int total = Mathf.CeilToInt(seconds);
            if (total < 60) return total + " s";
            int minutes = total / 60;
            if (minutes < 60) return minutes + " min";
            return (minutes / 60) + " h " + (minutes % 60).ToString("00") + " min";
        }

        internal static string Clock(float seconds)
        {
            // Rounds up, shows negatives as 0:00 and never rolls minutes into hours. Example:
            // 125.3 gives "2:06", and 3700 gives "61:40".
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        internal static TextMeshProUGUI SectionTitle(Transform parent, float y, float w, string text)
        {
            TextMeshProUGUI title = UiKit.NewText("Section", parent, new Vector2(20f, y), new Vector2(w - 40f, 22f), text,
                17f, UiKit.Gold, TextAlignmentOptions.Left, false, UiKit.TitleFont);
            UiKit.NewImage("Rule", parent, new Vector2(20f, y + 23f), new Vector2(w - 40f, 1f),
                new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.45f));
            return title;
        }
    }

    /// <summary>
    /// Moves its Window by left-button drags on the handle and records where the window ends up.
    /// </summary>
    internal sealed class WindowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal RectTransform Window;

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || Window == null) return;
            Window.SetAsLastSibling();
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || Window == null) return;
            RectTransform canvas = Window.parent as RectTransform;
            if (canvas == null) return;

            Vector2 before, after;
            Camera cam = e.pressEventCamera;
            // Both the previous and the current pointer positions are mapped into canvas space, so
            // the move uses canvas units whatever the canvas scaling. If either mapping fails, the
            // frame is skipped.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, e.position - e.delta, cam, out before)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, e.position, cam, out after)) return;

            Window.anchoredPosition = Clamp(Window, Window.anchoredPosition + (after - before));
        }

        /// <summary>
        /// Keeps a centre-anchored window, at its scale, inside the parent rect. Example: a 1920
        /// wide parent and a 1000 wide window at scale 1.2 give half width 600, so x stays within
        /// ±360. A window larger than the parent is held at the centre.
        /// </summary>
        internal static Vector2 Clamp(RectTransform window, Vector2 pos)
        {
            RectTransform canvas = window.parent as RectTransform;
            if (canvas == null) return pos;
            Rect r = canvas.rect;
            float scale = window.localScale.x;
            float halfW = window.sizeDelta.x * scale * 0.5f;
            float halfH = window.sizeDelta.y * scale * 0.5f;
            float maxX = Mathf.Max(0f, r.width * 0.5f - halfW);
            float maxY = Mathf.Max(0f, r.height * 0.5f - halfH);
            return new Vector2(Mathf.Clamp(pos.x, -maxX, maxX), Mathf.Clamp(pos.y, -maxY, maxY));
        }

        public void OnEndDrag(PointerEventData e)
        {
            // Stored by window name, so the next Place puts the window back here.
            if (Window != null) MenuHost.Offsets[Window.name] = Window.anchoredPosition;
        }
    }
}
