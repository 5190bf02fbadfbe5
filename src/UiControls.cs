/*
 * Builds the settings dialog's controls from plain Unity UI objects and one generated sprite. Pill
 * draws a white anti-aliased disc once and nine-slices it. MakeRounded pairs that sprite with a
 * pixels-per-unit multiplier so an Image of any height gets fully round ends. NewSwitch, NewSlider
 * and NewScrollList assemble their children through UiKit helpers and set their starting values
 * without firing the callbacks. UiSwitch keeps the switch state, flips it on a left click and
 * eases the knob position and track color toward it each frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FireKeeper
{
    /// <summary>The mod's own controls: pill switches, a slider and a scrollable list, built from
    /// plain UGUI.</summary>
    internal static class UiControls
    {
        internal static readonly Color TrackOff = new Color(0.16f, 0.13f, 0.10f, 1f);
        internal static readonly Color TrackOn = new Color32(215, 148, 40, 255);
        internal static readonly Color Knob = new Color(0.96f, 0.92f, 0.84f, 1f);

        // -------------------------------------------------------------------- rounded corners

        /// <summary>A white anti-aliased disc, nine-sliced with a border of nearly its radius so
        /// any Image using it becomes a pill.</summary>
        private const int PillSize = 64;
        /// <summary>
        /// Created on first use and then shared by every rounded Image.
        /// </summary>
        private static Sprite _pill;

        internal static Sprite Pill
        {
            get
            {
                if (_pill != null) return _pill;
                Texture2D tex = new Texture2D(PillSize, PillSize, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // c is both the center and the radius: 32 for the 64 px texture.
                float c = PillSize / 2f;
                Color[] px = new Color[PillSize * PillSize];
                for (int y = 0; y < PillSize; y++)
                    for (int x = 0; x < PillSize; x++)
                    {
                        // Distances are measured from pixel centers, hence the 0.5 offsets.
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        // Alpha is 1 well inside the circle and 0 outside, with a one-pixel ramp
                        // between. A pixel center lying exactly on the radius gets 0.5.
                        float a = Mathf.Clamp01(c - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);   // 1px AA edge
                        px[y * PillSize + x] = new Color(1f, 1f, 1f, a);
                    }
                tex.SetPixels(px);
                // Uploads without mipmaps and marks the texture no longer readable, which releases
                // its CPU-side copy.
                tex.Apply(false, true);
                // A border of 31 on each side of 64 px leaves a 2 px stretchable middle, so only
                // the middle stretches and the ends stay circular.
                float border = c - 1f;   // just under the radius: a full pill
                _pill = Sprite.Create(tex, new Rect(0, 0, PillSize, PillSize), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
                _pill.name = "FireKeeper_Pill";
                return _pill;
            }
        }

        internal static Image NewRounded(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            Image img = UiKit.NewImage(name, parent, pos, size, color);
            MakeRounded(img, size.y);
            return img;
        }

        /// <summary>Turns any Image into a pill of the given height.</summary>
        internal static void MakeRounded(Image img, float height)
        {
            img.sprite = Pill;
            img.type = Image.Type.Sliced;                      // the corner-preserving mode
            // Scales the sprite so its corners match the Image's height: 30 pt gives a multiplier
            // of about 2.13, shrinking the 31 px border to roughly half the height. Max(1, height)
            // guards against dividing by zero.
            img.pixelsPerUnitMultiplier = PillSize / Mathf.Max(1f, height);
        }

        // ------------------------------------------------------------------------- the switch

        internal static UiSwitch NewSwitch(string name, Transform parent, Vector2 pos, System.Action<bool> changed)
        {
            // A 66 x 30 track with a 24 pt knob inset by 3 lets the knob travel from x 3 to x 39
            // (66 - 24 - 3). These are the Lerp ends in UiSwitch.Apply.
            Vector2 trackSize = new Vector2(66f, 30f);
            Image track = NewRounded(name, parent, pos, trackSize, TrackOff);
            // The whole track is the hit target, not just the 24pt knob.
            track.raycastTarget = true;
            // The text spans the whole track, and RefreshText's margins push it to the side away
            // from the knob.
            TMPro.TextMeshProUGUI stateText = UiKit.NewText("State", track.transform,
                Vector2.zero, trackSize, string.Empty, 12f, UiKit.TextColor,
                TMPro.TextAlignmentOptions.Center, false);
            stateText.fontStyle = TMPro.FontStyles.Bold;

            Image knob = NewRounded("Knob", track.transform, new Vector2(3f, 3f), new Vector2(24f, 24f), Knob);

            UiSwitch s = track.gameObject.AddComponent<UiSwitch>();
            s.Track = track;
            s.KnobRect = knob.rectTransform;
            s.StateText = stateText;
            s.Changed = changed;
            // Starts off, snapped into place with no animation and no callback.
            s.SetWithoutNotify(false, true);
            return s;
        }

        /// <summary>The drag offset bar: a pill track, a fill, and a round handle as tall as the
        /// bar that you drag along it.</summary>
        internal static Slider NewSlider(string name, Transform parent, Vector2 pos, Vector2 size,
            float min, float max, float value, System.Action<float> changed)
        {
            RectTransform root = UiKit.NewRect(name, parent, pos, size);
            // The object is reactivated only once fillRect, handleRect and the range are assigned,
            // so the Slider first enables with its references in place.
            root.gameObject.SetActive(false);   // hidden while it is being built

            float trackH = 10f;
            // The 10 pt track is centered vertically: on a 30 pt bar its offset is 10.
            Image track = NewRounded("Background", root, new Vector2(0f, (size.y - trackH) / 2f),
                new Vector2(size.x, trackH), TrackOff);
            track.raycastTarget = true;

            RectTransform fillArea = UiKit.NewRect("FillArea", root, new Vector2(0f, (size.y - trackH) / 2f),
                new Vector2(size.x, trackH));
            Image fill = UiKit.NewImage("Fill", fillArea, Vector2.zero, Vector2.zero, TrackOn);
            MakeRounded(fill, trackH);
            // The fill fills its area, and the Slider then moves the fill's right anchor to show
            // the value.
            UiKit.Stretch(fill.rectTransform, 0f, 0f, 0f, 0f);

            float h = size.y;
            RectTransform handleArea = UiKit.NewRect("HandleArea", root, Vector2.zero, size);
            // Insetting the handle area by half the handle width on each side keeps the handle
            // center between h/2 and width - h/2. The round handle therefore never overhangs the
            // ends.
            UiKit.Stretch(handleArea, h / 2f, 0f, h / 2f, 0f);   // keep the thumb inside the bar
            Image handle = NewRounded("Handle", handleArea, Vector2.zero, new Vector2(h, h), Knob);
            handle.raycastTarget = true;
            RectTransform hr = handle.rectTransform;
            // The handle is anchored to the left edge at full height. The Slider shifts these x
            // anchors, while sizeDelta sets the width to h and the height follows the area.
            hr.anchorMin = new Vector2(0f, 0f);
            hr.anchorMax = new Vector2(0f, 1f);
            hr.pivot = new Vector2(0.5f, 0.5f);
            hr.sizeDelta = new Vector2(h, 0f);
            hr.anchoredPosition = Vector2.zero;

            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = hr;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            // Values are rounded to whole numbers as the handle is dragged.
            slider.wholeNumbers = true;
            slider.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = slider.colors;
            colors.highlightedColor = new Color(1f, 0.9f, 0.7f, 1f);
            colors.pressedColor = new Color(0.85f, 0.75f, 0.55f, 1f);
            slider.colors = colors;
            Navigation nav = slider.navigation;
            nav.mode = Navigation.Mode.None;     // no arrow-key steals while the player keeps playing
            slider.navigation = nav;

            root.gameObject.SetActive(true);
            // The start value is set without notify and before the listener is added, so building
            // the slider never calls changed.
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(v => changed(v));
            return slider;
        }

        /// <summary>A scrollable pane for the settings dialog — the rows clip into a masked
        /// viewport with a wheel.</summary>
        internal static RectTransform NewScrollList(string name, Transform parent, Vector2 pos,
            Vector2 size, out ScrollRect scroll)
        {
            // The viewport leaves room for the scrollbar plus a 4 pt gap.
            float barW = 18f;
            RectTransform viewport = UiKit.NewFrame(name, parent, pos,
                new Vector2(size.x - barW - 4f, size.y), new Color(0.03f, 0.025f, 0.02f, 0.85f));
            viewport.gameObject.AddComponent<RectMask2D>();
            Image bg = viewport.GetComponent<Image>();
            if (bg != null) bg.raycastTarget = true;   // hovering the pane wheels the list

            RectTransform content = UiKit.NewRect("Content", viewport, Vector2.zero,
                new Vector2(viewport.sizeDelta.x, 0f));
            // Content is pinned to the top and stretched to the viewport's width. Its height comes
            // only from SetContentHeight, and it is zero until rows are measured.
            content.anchorMin = new Vector2(0f, 1f);   // stretch the width, grow downward
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 0f);

            // The scrollbar is a sibling placed right of the viewport in the parent, so the
            // viewport's mask does not clip it.
            Scrollbar bar = UiKit.NewScrollbar(parent,
                new Vector2(pos.x + size.x - barW, pos.y), new Vector2(barW, size.y));

            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops scrolling at the ends with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;
            scroll.inertia = false;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return content;
        }

        /// <summary>Re-fit the pane's scroll range once rows are built or resized.</summary>
        internal static void SetContentHeight(RectTransform content, float height)
        {
            // Width stays 0 because the anchors already stretch the content to the viewport. A
            // height at or below the viewport's leaves nothing to scroll.
            content.sizeDelta = new Vector2(0f, height);
        }
    }

    /// <summary>An animated on/off pill. Clicking flips it; the knob slides and the track fades.</summary>
    internal sealed class UiSwitch : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// All four fields are assigned by NewSwitch before the first SetWithoutNotify.
        /// </summary>
        internal Image Track;
        internal RectTransform KnobRect;
        internal TMPro.TextMeshProUGUI StateText;
        internal System.Action<bool> Changed;

        /// <summary>
        /// The logical state. _t below only drives the visuals and lags behind it during the
        /// animation.
        /// </summary>
        private bool _on;
        private float _t;     // 0 = fully off .. 1 = fully on

        internal bool IsOn => _on;

        /// <summary>
        /// Only left clicks toggle. Text and callback update at once, while the knob and color
        /// catch up over the next frames in Update.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            UiKit.PlayClick();
            _on = !_on;
            RefreshText();
            if (Changed != null) Changed(_on);
        }

        internal void SetWithoutNotify(bool on, bool instant = false)
        {
            _on = on;
            // Without instant only _on changes, and Update animates _t toward it.
            if (instant) _t = on ? 1f : 0f;
            RefreshText();
            Apply();
        }

        private void RefreshText()
        {
            if (StateText == null) return;
            StateText.text = _on ? Lang.Get("switch_on") : Lang.Get("switch_off");
            // Dark text over the warm fill, dim text over the dark track.
            StateText.margin = _on ? new Vector4(6f, 0f, 30f, 0f) : new Vector4(30f, 0f, 6f, 0f);
            StateText.color = _on ? new Color(0.15f, 0.08f, 0.02f, 1f) : UiKit.TextDim;
        }

        private void Update()
        {
            float target = _on ? 1f : 0f;
            // Stops moving once the target is reached, so an idle switch does no work.
            if (Mathf.Approximately(_t, target)) return;
            _t = Mathf.MoveTowards(_t, target, Time.unscaledDeltaTime * 8f);   // ~125 ms end to end
            Apply();
        }

        private void Apply()
        {
            if (Track != null) Track.color = Color.Lerp(UiControls.TrackOff, UiControls.TrackOn, _t);
            // The knob's x follows _t from 3 (off) to 39 (on); at _t 0.5 it sits at 21.
            if (KnobRect != null) KnobRect.anchoredPosition = new Vector2(Mathf.Lerp(3f, 39f, _t), -3f);
        }
    }
}
