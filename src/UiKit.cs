/*
 * The shared building blocks of every window: the palette, the game's title font and slot sprite,
 * and factories for rects, images, frames, texts, buttons, input fields, outlines and scrollbars.
 * Positions are offsets from the parent's top-left corner with y growing downward, so each factory
 * anchors and pivots its rect at the top left and writes the negated y.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FireKeeper
{
    /// <summary>The palette and the factories every window is built from.</summary>
    internal static class UiKit
    {
        /// <summary>The warm gold of titles and highlights.</summary>
        internal static readonly Color Gold = new Color32(0xFF, 0xC0, 0x61, 0xFF);
        /// <summary>The dimmer gold of outlines.</summary>
        internal static readonly Color GoldDim = new Color32(0xB8, 0x8A, 0x45, 0xFF);
        /// <summary>The colour of plain texts.</summary>
        internal static readonly Color TextColor = new Color32(0xEE, 0xE6, 0xD8, 0xFF);
        /// <summary>The colour of placeholders and secondary texts.</summary>
        internal static readonly Color TextDim = new Color32(0xA8, 0x9F, 0x8F, 0xFF);
        /// <summary>The tint of a slot at rest.</summary>
        internal static readonly Color SlotTint = new Color(1f, 1f, 1f, 0.9f);
        /// <summary>The tint of a slot under the pointer.</summary>
        internal static readonly Color SlotHover = new Color(1f, 0.85f, 0.45f, 1f);
        /// <summary>The dark fill of panels, buttons and fields.</summary>
        internal static readonly Color DarkFill = new Color(0.08f, 0.06f, 0.04f, 0.92f);

        /// <summary>The font of the game's own inventory texts, or null when there is none.</summary>
        internal static TMP_FontAsset TitleFont
        {
            get
            {
                TextMeshProUGUI text = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                return text != null ? text.font : null;
            }
        }

        /// <summary>Builds an empty rect at pos (from the parent's top-left, y downward) and returns it.</summary>
        internal static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>Builds a flat-coloured image at pos (from the parent's top-left, y downward) that takes no clicks,
        /// and returns it.</summary>
        internal static Image NewImage(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            Image img = NewRect(name, parent, pos, size).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Builds a coloured frame at pos (from the parent's top-left, y downward) and returns its rect.</summary>
        internal static RectTransform NewFrame(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            return NewImage(name, parent, pos, size, color).rectTransform;
        }

        /// <summary>Builds a text at pos (from the parent's top-left, y downward) that takes no clicks, in the given font
        /// when one is given, and returns it.</summary>
        internal static TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, Vector2 size, string text, float fontSize,
            Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool wrap = false, TMP_FontAsset font = null)
        {
            TextMeshProUGUI t = NewRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = alignment;
            t.enableWordWrapping = wrap;
            t.raycastTarget = false;
            if (font != null) t.font = font;
            return t;
        }

        /// <summary>Builds a dark, gold-outlined button with a centred label at pos (from the parent's top-left,
        /// y downward) and returns it.</summary>
        internal static Button NewButton(string name, Transform parent, Vector2 pos, Vector2 size, string label, float fontSize)
        {
            Image img = NewImage(name, parent, pos, size, DarkFill);
            img.raycastTarget = true;
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            NewText("Label", img.transform, Vector2.zero, size, label, fontSize, TextColor);
            NewOutline(img.transform, size, GoldDim, 1f);
            return b;
        }

        /// <summary>Builds a dark, gold-outlined input field with its placeholder and text at pos (from the parent's
        /// top-left, y downward) and returns it.</summary>
        internal static TMP_InputField NewInputField(string name, Transform parent, Vector2 pos, Vector2 size, string placeholder,
            TMP_InputField.ContentType contentType, float fontSize)
        {
            Image img = NewImage(name, parent, pos, size, DarkFill);
            img.raycastTarget = true;
            TMP_InputField field = img.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = NewRect("Viewport", img.transform, new Vector2(10f, 0f), new Vector2(size.x - 20f, size.y));
            field.placeholder = NewText("Placeholder", field.textViewport, Vector2.zero, field.textViewport.sizeDelta, placeholder,
                fontSize, TextDim, TextAlignmentOptions.MidlineLeft);
            field.textComponent = NewText("Text", field.textViewport, Vector2.zero, field.textViewport.sizeDelta, string.Empty,
                fontSize, TextColor, TextAlignmentOptions.MidlineLeft);
            field.contentType = contentType;
            NewOutline(img.transform, size, GoldDim, 1f);
            return field;
        }

        /// <summary>Builds four bars of the given thickness along the inside of a size-wide frame and returns their
        /// root.</summary>
        internal static GameObject NewOutline(Transform parent, Vector2 size, Color color, float thickness)
        {
            RectTransform root = NewRect("Outline", parent, Vector2.zero, size);
            NewImage("Top", root, Vector2.zero, new Vector2(size.x, thickness), color);
            NewImage("Bottom", root, new Vector2(0f, size.y - thickness), new Vector2(size.x, thickness), color);
            NewImage("Left", root, Vector2.zero, new Vector2(thickness, size.y), color);
            NewImage("Right", root, new Vector2(size.x - thickness, 0f), new Vector2(thickness, size.y), color);
            return root.gameObject;
        }

        /// <summary>Builds a rounded bottom-to-top scrollbar with its handle at pos (from the parent's top-left,
        /// y downward) and returns it.</summary>
        internal static Scrollbar NewScrollbar(Transform parent, Vector2 pos, Vector2 size)
        {
            Image track = UiControls.NewRounded("Scrollbar", parent, pos, size, UiControls.TrackOff);
            track.raycastTarget = true;
            Image handle = UiControls.NewRounded("Handle", track.transform, Vector2.zero, size, UiControls.Knob);
            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            return bar;
        }

        /// <summary>Fills the parent, inset by the given margins.</summary>
        internal static void Stretch(RectTransform rt, float left, float top, float right, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Gives the image the dark fill and, when the inventory has one, the sprite of its slots.</summary>
        internal static void StylePanel(Image image)
        {
            image.color = DarkFill;
            Sprite sprite;
            Image.Type type;
            GetSlotStyle(out sprite, out type);
            if (sprite == null) return;
            image.sprite = sprite;
            image.type = type;
        }

        /// <summary>The sprite of the game's inventory slots, or null when the inventory has none.</summary>
        internal static void GetSlotStyle(out Sprite sprite, out Image.Type type)
        {
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            Image element = grid != null && grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponent<Image>() : null;
            sprite = element != null ? element.sprite : null;
            type = element != null ? element.type : Image.Type.Simple;
        }

        /// <summary>A new sprite whose pixels are multiplied by the colour, blended in at the given strength.</summary>
        internal static Sprite TintSprite(Sprite source, Color color, float strength)
        {
            if (source == null || source.texture == null) return source;
            Rect r = source.rect;
            Color[] pixels = source.texture.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                Color tinted = new Color(p.r * color.r, p.g * color.g, p.b * color.b, p.a);
                pixels[i] = Color.Lerp(p, tinted, strength);
            }
            Texture2D tex = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            tex.SetPixels(pixels);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, r.width, r.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            sprite.name = source.name + "_firekeeper";
            return sprite;
        }

        /// <summary>The interface's click sound, played by the inventory screen.</summary>
        internal static void PlayClick()
        {
            AudioSource audio = InventoryGui.instance != null ? InventoryGui.instance.GetComponent<AudioSource>() : null;
            if (audio != null) audio.Play();
        }
    }
}
