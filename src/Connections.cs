/*
 * Draws the colored lines between machines and chests each frame, using a pool of reusable line
 * objects. Callers run Begin, then one Draw per link, then End. Draw fills pool slots in order and
 * End hides every slot past the last one used. Each line is an instance of the connection effect
 * from the game's station extensions, or, when none exists, a plain two-point LineRenderer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FireKeeper
{
    internal static class Connections
    {
        /// <summary>
        /// Green marks input links and orange marks output links.
        /// </summary>
        internal static readonly Color InputColor = new Color(0.35f, 1f, 0.45f, 1f);
        internal static readonly Color OutputColor = new Color(1f, 0.6f, 0.15f, 1f);

        /// <summary>
        /// Slots up to _used are in use this frame; later slots stay alive but hidden, ready to be
        /// reused.
        /// </summary>
        private static readonly List<Line> Pool = new List<Line>();
        private static int _used;
        private static GameObject _prefab;
        private static bool _searched;
        private static Material _fallbackMaterial;
        private static MaterialPropertyBlock _block;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // Effet de connexion d'une extension de station du jeu, cherché une seule fois.
        private static GameObject Prefab
        {
            get
            {
                // The search runs only once the scene exists, and its result is cached even when
                // no effect is found.
                if (_searched) return _prefab;
                if (ZNetScene.instance == null) return null;
                _searched = true;
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    StationExtension ext = go.GetComponent<StationExtension>();
                    if (ext != null && ext.m_connectionPrefab != null) { _prefab = ext.m_connectionPrefab; break; }
                }
                if (_prefab == null) FireKeeperPlugin.Debug("Effet de connexion du jeu introuvable : lignes simples.");
                return _prefab;
            }
        }

        internal static void Begin() { _used = 0; }

        internal static void Draw(Vector3 from, Vector3 to, Color color)
        {
            Line line = _used < Pool.Count ? Pool[_used] : null;
            // A slot whose object was destroyed gets a new line in the same place, so the pool
            // indices stay stable.
            if (line == null || line.Go == null) { line = Create(); if (_used < Pool.Count) Pool[_used] = line; else Pool.Add(line); }
            _used++;
            if (!line.Go.activeSelf) line.Go.SetActive(true);
            Vector3 span = to - from;
            float len = span.magnitude;
            // A span under 1 cm still uses up its slot but is hidden, since it has no direction to
            // aim at.
            if (len < 0.01f) { line.Go.SetActive(false); return; }
            if (line.Fallback != null) { line.Fallback.SetPosition(0, from); line.Fallback.SetPosition(1, to); }
            else
            {
                Transform t = line.Go.transform;
                t.position = from;
                t.rotation = Quaternion.LookRotation(span / len);
                // The effect is placed at the start point, turned toward the end point and
                // stretched along its local z axis to the span length.
                t.localScale = new Vector3(1f, 1f, len);
            }
            // Line.Color starts as transparent black, so the first Draw normally tints the line;
            // after that, tinting runs only when the color changes.
            if (line.Color != color) Tint(line, color);
        }

        internal static void End()
        {
            // Lines left over from earlier frames are hidden, not destroyed.
            for (int i = _used; i < Pool.Count; i++) { Line line = Pool[i]; if (line != null && line.Go != null && line.Go.activeSelf) line.Go.SetActive(false); }
        }

        /// Masque toutes les lignes.
        internal static void HideAll() { Begin(); End(); }

        internal static void Clear()
        {
            foreach (Line line in Pool) if (line != null && line.Go != null) UnityEngine.Object.Destroy(line.Go);
            // Resetting _searched makes the next Create look up the effect prefab again.
            Pool.Clear(); _used = 0; _searched = false; _prefab = null;
        }

        private sealed class Line
        {
            internal GameObject Go;
            internal LineRenderer Fallback;
            internal ParticleSystem[] Particles;
            internal Renderer[] Renderers;
            internal Color Color = new Color(0f, 0f, 0f, 0f);
        }

        private static Line Create()
        {
            Line line = new Line();
            GameObject prefab = Prefab;
            if (prefab != null)
            {
                line.Go = UnityEngine.Object.Instantiate(prefab);
                line.Go.name = "FireKeeper_Link";
                line.Particles = line.Go.GetComponentsInChildren<ParticleSystem>(true);
                line.Renderers = line.Go.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                // Repli : ligne simple.
                line.Go = new GameObject("FireKeeper_Link");
                LineRenderer lr = line.Go.AddComponent<LineRenderer>();
                // A single material, created on first use, is shared by every fallback line.
                if (_fallbackMaterial == null) _fallbackMaterial = new Material(Shader.Find("Sprites/Default"));
                lr.sharedMaterial = _fallbackMaterial;
                lr.positionCount = 2;
                lr.startWidth = 0.05f;
                lr.endWidth = 0.05f;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                line.Fallback = lr;
                // Empty arrays keep the particle and renderer loops in Tint free of null checks.
                line.Renderers = new Renderer[0];
                line.Particles = new ParticleSystem[0];
            }
            return line;
        }

        private static void Tint(Line line, Color color)
        {
            line.Color = color;
            if (line.Fallback != null) { line.Fallback.startColor = color; line.Fallback.endColor = color; return; }
            for (int i = 0; i < line.Particles.Length; i++) { ParticleSystem ps = line.Particles[i]; if (ps == null) continue; ParticleSystem.MainModule main = ps.main; main.startColor = color; }
            if (_block == null) _block = new MaterialPropertyBlock();
            for (int i = 0; i < line.Renderers.Length; i++)
            {
                Renderer r = line.Renderers[i];
                if (r == null) continue;
                // One property block is reused; reading the renderer's block first keeps the
                // properties it already has before the colors are overwritten.
                r.GetPropertyBlock(_block);
                _block.SetColor(ColorId, color);
                _block.SetColor(TintId, color);
                // Emission is set to twice the color, so the effect glows brighter than its base
                // tint.
                _block.SetColor(EmissionId, color * 2f);
                r.SetPropertyBlock(_block);
            }
        }
    }
}
