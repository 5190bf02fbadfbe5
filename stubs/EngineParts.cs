// Stand-in for the Unity engine's parts that FireKeeper touches (UnityEngine, UnityEngine.Rendering):
// rect transforms, physics rays, renderers, materials, textures, sprites, particles, canvases.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Engine types are reduced to plain fields, lists and dictionaries: physics keeps a list of
    /// live colliders that raycasts test, materials and property blocks keep only colors under
    /// integer ids from one shared name table, and input records pressed keys by frame.
    /// ShadowCastingMode has only Off and On in this stub, while Unity's also has TwoSided and
    /// ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta;

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y)); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y); }
        }

        /// <summary>The size follows the parent's rect between the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen-space overlay: screen pixels map one to one onto canvas units.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera argument is ignored and the result is the screen point minus the rect's
            // world position, with no rotation or scale, whereas Unity casts the point through the
            // camera onto the rect's plane and returns it in the rect's local space.
            localPoint = screenPoint - (Vector2)rect.position;
            return rect != null;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        internal static readonly List<string> Layers = new List<string>
        { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };

        public static int NameToLayer(string name) => Layers.IndexOf(name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center, size = Vector3.one;
        internal override void Attach(GameObject go) { base.Attach(go); Physics.Live.Add(this); }
        public Bounds bounds => new Bounds(transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, center), Vector3.Scale(transform.lossyScale, size));
    }

    public class BoxCollider : Collider { }

    public static class Physics
    {
        /// <summary>Tests the ray against the bounds of every active collider on the masked layers.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            var dir = direction.normalized;
            Live.RemoveAll(c => c.Destroyed);
            foreach (var c in Live)
            {
                if (n >= results.Length) break;
                if (c.Destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                // Each collider is hit as its axis-aligned bounds box whatever its shape, while
                // Unity tests the collider's actual shape.
                if (!c.bounds.IntersectRay(origin, dir, out var d) || d > maxDistance) continue;
                results[n++] = new RaycastHit { distance = d, point = origin + dir * d, collider = c };
            }
            return n;
        }

        internal static readonly List<Collider> Live = new List<Collider>();
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = new Material[0];
        private readonly Dictionary<int, Color> _block = new Dictionary<int, Color>();
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }

        public void GetPropertyBlock(MaterialPropertyBlock block) { block.Colors.Clear(); foreach (var p in _block) block.Colors[p.Key] = p.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block.Clear(); foreach (var p in block.Colors) _block[p.Key] = p.Value; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public float startWidth, endWidth;
        public bool useWorldSpace = true;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Any name gives a new shader in this stub, whereas Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public Shader shader;

        /// <summary>A material of a shader has the shader's main _Color, white to start with.</summary>
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; _colors[Shader.PropertyToID("_Color")] = Color.white; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source._colors) _colors[p.Key] = p.Value; }

        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Only colors that were set count here, so no other kind of property is ever found, while
        /// Unity answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(int id) => _colors.ContainsKey(id);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : default;
        public void SetColor(int id, Color value) => _colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) => Colors[id] = value;
        public Color GetColor(int id) => Colors.TryGetValue(id, out var c) ? c : default;
    }

    public class ParticleSystem : Component
    {
        private Color _startColor = Color.white;
        public MainModule main => new MainModule(this);

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value.color; }
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        private Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        public Color[] GetPixels() => GetPixels(0, 0, width, height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = _pixels[(y + j) * width + x + i];
            return result;
        }
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// The extrude and meshType arguments are ignored in this stub.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public class AudioSource : Behaviour
    {
        public int playCount;
        public void Play() => playCount++;
    }

    /// <summary>The keyboard: a pressed key is down during the next frame.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Keys = new Dictionary<KeyCode, int>();
        public static void Press(KeyCode key) => Keys[key] = Time.frameCount + 1;
        public static bool GetKeyDown(KeyCode key) => Keys.TryGetValue(key, out var f) && f == Time.frameCount;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
