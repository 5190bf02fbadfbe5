// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and for
// TextMeshPro (TMPro): the controls hold their state and call their listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToList()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position, delta;
        public Camera pressEventCamera;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    /// <summary>Routes pointer events to the handlers of one object, as the engine's event system does.</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Only input fields on the old object have their edit ended here. Unity's event system
            // also sends deselect and select events to the old and new objects, which this stub
            // does not do.
            if (old != null) foreach (var field in old.GetComponents<TMPro.TMP_InputField>()) field.DeactivateInputField();
        }

        /// <summary>A click of the given button on the object: its click handlers, as a pointer would.</summary>
        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            // Unity's EventSystem has no Click, Drop or Drag helpers. These helpers call the
            // handlers directly, with no raycast. They also reach disabled components, which
            // Unity's event dispatch skips, so here a handler must check its own state, as Button
            // does.
            var data = new PointerEventData { button = button };
            foreach (var h in target.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
        }

        public static void Drop(GameObject target)
        {
            var data = new PointerEventData();
            foreach (var h in target.GetComponents<IDropHandler>()) h.OnDrop(data);
        }

        /// <summary>A left-button drag of the object from one screen point to another.</summary>
        public static void Drag(GameObject target, Vector2 from, Vector2 to)
        {
            var data = new PointerEventData { position = from };
            foreach (var h in target.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(data);
            data.delta = to - from; data.position = to;
            foreach (var h in target.GetComponents<IDragHandler>()) h.OnDrag(data);
            foreach (var h in target.GetComponents<IEndDragHandler>()) h.OnEndDrag(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
        public Transition transition = Transition.ColorTint;
        public bool interactable = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public RectTransform fillRect, handleRect;
        public Direction direction;
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => _value;
            set { var old = _value; SetValueWithoutNotify(value); if (old != _value) onValueChanged.Invoke(_value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            var v = Mathf.Clamp(input, minValue, maxValue);
            // Setting the value moves no fill or handle here, unlike Unity's Slider, which updates
            // those rects to match.
            _value = wholeNumbers ? (float)Math.Round(v) : v;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
        public float size = 1f, value;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform viewport, content;
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public bool inertia;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : Graphic
    {
        public string text = string.Empty;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true, enableAutoSizing;
        public Vector4 margin;
        public FontStyles fontStyle;

        /// <summary>Measures the text as if each visible character were 0.55 of the font size wide.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            var plain = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "<[^>]*>", string.Empty);
            var lines = plain.Split('\n');
            // Each line counts as 1.2 font sizes tall; TextMeshPro measures both width and height
            // from the font's glyph metrics.
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class SubmitEvent : UnityEvent<string> { }
        private string _text = string.Empty;
        public ContentType contentType;
        public int characterLimit;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        /// <summary>Typed text is cut at the character limit.</summary>
        public string text
        {
            get => _text;
            // Setting the text raises no change event here, whereas TextMeshPro's field invokes
            // onValueChanged when its text changes.
            set { SetTextWithoutNotify(value); }
        }

        public void SetTextWithoutNotify(string input)
        {
            input ??= string.Empty;
            _text = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
            if (textComponent != null) textComponent.text = _text;
        }

        public void ActivateInputField()
        {
            // Focus is taken at once, with no check that the field is interactable or active.
            // TextMeshPro's field makes those checks and only takes focus on its next update.
            isFocused = true;
            if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Leaving the field ends the edit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }
}
