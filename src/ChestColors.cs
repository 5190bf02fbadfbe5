/*
 * Tints chests by multiplying the _Color of chosen materials by a palette entry, and caches one
 * tinted copy per source material and preset. Apply works on the renderers and untouched material
 * arrays that ChestTracker.CaptureMaterials records. It either swaps in tinted copies or puts the
 * originals back. UiColor gives the menu a displayable version of each preset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FireKeeper
{
    // Chest tint. Sixteen presets. Only the wood parts change - metal plates and
    // iron rings keep their own look. The originals are kept so the colour
    // can be taken off again exactly.
    //
    // Fridge-style chests have no wood at all, so they get the whole body
    // tinted.
    //
    // Tinting our own copy of the wood material matters: the game's
    // materials are shared across every object that uses them.
    internal static class ChestColors
    {
        /// <summary>
        /// Chests store an index into this array, and RPC_Set clamps it to 0..Count-1, so
        /// reordering entries repaints chests that are already coloured. Values above 1 make the
        /// multiply brighten the base colour instead of only darkening it.
        /// </summary>
        internal static readonly Color[] Palette = new Color[]
        {
            new Color(1.25f, 0.36f, 0.3f),   // red
            new Color(1.30f, 0.62f, 0.25f),  // orange
            new Color(1.30f, 1.10f, 0.35f),  // yellow
            new Color(0.75f, 1.20f, 0.35f),  // green
            new Color(0.35f, 0.95f, 0.45f),  // mint
            new Color(0.35f, 1.10f, 1.00f),  // teal
            new Color(0.40f, 0.85f, 1.35f),  // cyan
            new Color(0.38f, 0.50f, 1.35f),  // blue
            new Color(0.70f, 0.45f, 1.35f),  // purple
            new Color(1.20f, 0.45f, 1.15f),  // magenta
            new Color(1.30f, 0.60f, 0.75f),  // pink
            new Color(0.85f, 0.62f, 0.42f),  // brown
            new Color(1.45f, 1.42f, 1.35f),  // white
            new Color(0.80f, 0.80f, 0.82f),  // light gray
            new Color(0.38f, 0.38f, 0.42f),  // gray
            new Color(0.18f, 0.16f, 0.16f)   // black
        };

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // Keyed by the source material and the preset.
        private static readonly Dictionary<long, Material> Tinted = new Dictionary<long, Material>();

        internal static int Count { get { return Palette.Length; } }

        internal static Color UiColor(int index)
        {
            if (index < 0 || index >= Palette.Length) return new Color(0.55f, 0.45f, 0.33f);
            Color c = Palette[index]; // Some presets go past 1 to boost the tint.
            // Divides by the largest channel when it is above 1, so the hue stays within
            // displayable range. Red (1.25, 0.36, 0.3) becomes about (1.0, 0.29, 0.24). Gray stays
            // as it is, because max is floored at 1.
            float max = Mathf.Max(1.0f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            return new Color(c.r / max, c.g / max, c.b / max, 1.0f);
        }

        private static Material GetTinted(Material source, int index)
        {
            // A null material, or one without _Color, is returned unchanged and cannot take the
            // tint.
            if (source == null || !source.HasProperty(ColorId)) return source;
            // The instance id goes in the upper bits and the preset in the low 8. Apply only
            // passes indices 0..15, so presets of one material never collide.
            long key = ((long)source.GetInstanceID() << 8) | (uint)index;
            Material cached;
            // A cached copy that Unity has destroyed compares equal to null, so it is rebuilt.
            if (Tinted.TryGetValue(key, out cached) && cached != null) return cached;

            Material copy = new Material(source);
            copy.name = source.name + "_fp" + index;
            Color src = source.GetColor(ColorId);
            Color colour = Palette[index];
            // Each channel of the material's own colour is multiplied and its alpha is kept.
            copy.SetColor(ColorId, new Color(src.r * colour.r, src.g * colour.g, src.b * colour.b, src.a));
            Tinted[key] = copy;
            return copy;
        }

        // index < 0 or out of range = back to normal.
        internal static void Apply(ChestTracker chest, int index)
        {
            if (chest == null) return;
            // Capture happens only once, so the originals stay untinted after any number of colour
            // changes.
            chest.CaptureMaterials();
            Renderer[] renderers = chest.TintRenderers;
            Material[][] originals = chest.OriginalMaterials;
            if (renderers == null) return;

            bool normal = index < 0 || index >= Palette.Length;
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer rend = renderers[r];
                if (rend == null) continue;
                Material[] untinted = originals[r];
                if (normal) { rend.sharedMaterials = untinted; continue; }

                // Built from the captured originals, so going from one preset to another never
                // tints an already tinted copy.
                Material[] mats = new Material[untinted.Length];
                for (int m = 0; m < untinted.Length; m++)
                {
                    // A wood part takes the colour. Chests without any wood
                    // take it on every part.
                    mats[m] = (IsWood(untinted[m]) || !chest.HasWood) ? GetTinted(untinted[m], index) : untinted[m];
                }
                rend.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// A case-insensitive name match. It decides both which renderers are captured and which of
        /// their slots take the tint.
        /// </summary>
        internal static bool IsWood(Material m)
        {
            if (m == null) return false;
            string n = m.name;
            return n.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("plank", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
