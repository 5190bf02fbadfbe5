/*
 * Builds and updates one catalyst boost slot: a background tile with an icon, a time label under
 * it, a thin progress bar and a dark lock cover. Create builds these children once and keeps them
 * in fields. Set is then called again and again with fresh machine data, and it only toggles,
 * recolours and resizes those children. A click or a drop on the tile hands the item being dragged
 * in the inventory to MenuHost.DropDragged, which does the insertion.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FireKeeper
{
    internal sealed class BoostSlot : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        private Image _bg;
        private Image _icon;
        private Image _timeFill;
        private TextMeshProUGUI _time;
        private GameObject _lock;
        private RectTransform _timeTrack;
        /// <summary>
        /// Tile width, kept so Set can size the fill bar against the same size - 12 track width
        /// that Create used.
        /// </summary>
        private float _size;

        internal static BoostSlot Create(Transform parent, Vector2 pos, float size, int index)
        {
            Sprite sprite;
            Image.Type type;
            UiKit.GetSlotStyle(out sprite, out type);
            Image bg = UiKit.NewImage("Slot" + index, parent, pos, new Vector2(size, size), UiKit.SlotTint);
            if (sprite != null)
            {
                bg.sprite = sprite;
                bg.type = type;
            }
            else
            {
                bg.color = UiKit.DarkFill;
            }
            // Without a raycast target on the tile, the click and drop handlers below would never
            // receive pointer events.
            bg.raycastTarget = true;
            BoostSlot slot = bg.gameObject.AddComponent<BoostSlot>();
            slot._bg = bg;
            slot._size = size;

            // Une catalyseur, symbole porté par l'objet lui-même.
            slot._icon = UiKit.NewImage("Icon", bg.transform, new Vector2(10f, 8f), new Vector2(size - 20f, size - 20f), Color.white);
            slot._icon.preserveAspect = true;

            // Le temps, bien visible, sous l'emplacement.
            slot._time = UiKit.NewText("Time", bg.transform, new Vector2(0f, size + 4f), new Vector2(size, 18f),
                string.Empty, 13f, UiKit.TextColor, TextAlignmentOptions.Center);

            // Une jauge très fine sous le symbole.
            Image track = UiControls.NewRounded("Track", bg.transform, new Vector2(6f, size - 9f), new Vector2(size - 12f, 5f), UiControls.TrackOff);
            slot._timeTrack = track.rectTransform;
            slot._timeFill = UiControls.NewRounded("Fill", track.transform, Vector2.zero, new Vector2(size - 12f, 5f), UiKit.Gold);

            // Le couvercle sombre, quand l'emplacement est verrouillé.
            slot._lock = UiKit.NewImage("Lock", bg.transform, Vector2.zero, new Vector2(size, size), new Color(0f, 0f, 0f, 0.62f)).gameObject;
            return slot;
        }

        /// <summary>
        /// A slot holds something when time &gt; 0. The bar shows time / total, with total floored
        /// at 1 to avoid dividing by zero. Example with size 64, so a 52 px track: time 30 and
        /// total 120 give ratio 0.25 and width 13, so the fill is shown 13 px wide. Time 5 and
        /// total 120 give about 2.2 px, which is under 5, so the fill is hidden but still sized to
        /// 5.
        /// </summary>
        internal void Set(bool can, bool usable, Sprite icon, float time, float total, bool running, bool paused)
        {
            bool has = time > 0f;
            _icon.sprite = icon;
            _icon.enabled = icon != null;
            // An empty slot keeps the icon faded rather than hidden, so it still shows which
            // catalyst fits.
            _icon.color = has ? Color.white : new Color(1f, 1f, 1f, 0.22f);

            _lock.SetActive(!can || !usable);
            _timeTrack.gameObject.SetActive(has);

            if (has)
            {
                float ratio = Mathf.Clamp01(time / Mathf.Max(1f, total));
                float width = (_size - 12f) * ratio;
                _timeFill.enabled = width >= 5f;
                _timeFill.rectTransform.sizeDelta = new Vector2(Mathf.Max(5f, width), 5f);
                if (!running)
                {
                    // en magasin : on affiche ce qu'il reste.
                    _time.text = "<color=#A89F8F>" + MenuHost.Clock(time) + "</color>";
                }
                else
                {
                    _time.text = MenuHost.Clock(time) + (paused ? " <color=#A89F8F>" + Lang.Get("boost_paused") + "</color>" : string.Empty);
                }
                _timeFill.color = running ? UiKit.Gold : UiKit.GoldDim;
            }
            else
            {
                // With no time left, a dash appears only when the slot is allowed but not usable.
                // Otherwise the label is blank.
                _time.text = (can && !usable) ? "<color=#A89F8F>—</color>" : string.Empty;
            }

            // Quelque chose traîne-t-il du bon symbole ? On le marque.
            ItemDrop.ItemData drag = MenuHost.DragItem;
            // The tile is highlighted only when it is free and unlocked, and the dragged item's
            // prefab name equals the open machine's CatalystPrefab.
            bool target = can && usable && !has && drag != null && drag.m_dropPrefab != null &&
                          MenuHost.CurrentMachine != null && drag.m_dropPrefab.name == MenuHost.CurrentMachine.CatalystPrefab;
            _bg.color = target ? UiKit.SlotHover : UiKit.SlotTint;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button drops. Other buttons leave the drag untouched.
            if (e.button != PointerEventData.InputButton.Left) return;
            // Lâcher l'objet ici, plutôt que de viser un cadre trop fin.
            MenuHost.DropDragged();
        }

        public void OnDrop(PointerEventData e)
        {
            // Lâché directement dessus.
            MenuHost.DropDragged();
        }
    }
}
