/*
 * Recolours the particle systems under a game object by shifting hue, saturation and value,
 * keeping one record per system that says which owner set the shift and what the colours were
 * before it. Shift walks the systems and captures each one's original colours the first time it
 * sees it. Apply then rebuilds each colour from those originals, so a new shift replaces the old
 * one instead of adding to it. Hue and saturation also recolour the particle texture: a render
 * texture, shared by reference count, is placed on a clone of the material. Restore, Remove,
 * ForgetRoot and SweepDestroyed undo or drop records, and Drop frees the clone and releases the
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    /// Owner-tagged ParticleSystem hue/saturation/value on objects. This is
    /// per-instance: a player overlay is that owner's property and never
    /// writes the shared material asset, so removing it cannot leave a
    /// clone behind.
    ///   startColor, each gradient of Color/Lifetime/Speed, and trails' two
    /// gradient colours are shifted in HSV space.
    ///   The particle texture is one RenderTexture of the hue-shifted image,
    /// shared per (source,h,s) through ObjectSkinBinding's render texture
    /// pool, on a per-instance clone of the material (the asset is never
    /// written) bound to the renderer.
    /// Opacity is not shifted, so the alpha the fade colour keys animate is
    /// preserved. A texture draw that fails leaves the gradients shifted and
    /// the texture untinted.
    ///   Revert restores every captured value, destroys the clones and
    /// releases the texture variants.
    internal static class ObjectParticleColour
    {
        private const string LogTag = "[ObjectSkins]";
        internal static readonly bool Built = true;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Keyed by system, so each system has at most one record and one owner at a time; a later
        /// owner's Shift takes over an existing record.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, State> _states =
            new Dictionary<ParticleSystem, State>();
        /// <summary>
        /// Texture variants keyed by source instance ID plus rounded hue and saturation; value is
        /// not part of the key because it never reaches the texture.
        /// </summary>
        private static readonly Dictionary<(int src, int h, int s), TexVariant> _textures =
            new Dictionary<(int, int, int), TexVariant>();
        /// <summary>
        /// Reused work lists; _scratch gathers records first so that Drop can remove them from
        /// _states without changing the dictionary while it is enumerated.
        /// </summary>
        private static readonly List<ParticleSystem> _walk = new List<ParticleSystem>();
        private static readonly List<State> _scratch = new List<State>();
        /// <summary>
        /// Holds "none", owner and root name joined by newlines, so the no-particle-system warning
        /// is logged once per pair.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();

        private sealed class TexVariant
        {
            public (int src, int h, int s) Key;
            public Texture Source;
            public RenderTexture Rt;
            /// <summary>
            /// Count of records whose Tex points here; the render texture goes back to the pool
            /// when it drops to zero.
            /// </summary>
            public int Users;
        }

        private sealed class State
        {
            public ParticleSystem System;
            public ParticleSystemRenderer Renderer;
            public GameObject Root;
            public string Owner;
            public int H, S, V;
            /// <summary>
            /// The colours as first captured; Apply always shifts from these, never from the live
            /// modules.
            /// </summary>
            public ParticleSystem.MinMaxGradient Start, Lifetime, Speed, TrailLifetime, TrailOver;
            /// <summary>
            /// Source is the material last found on the renderer; Copy is the per-record clone that
            /// carries the shifted texture.
            /// </summary>
            public Material Source, Copy;
            public TexVariant Tex;
        }

        // --- registry -----------------------------------------------------

        internal static int Shift(string owner, GameObject root, bool recursive,
            float hue, float saturation, float value)
        {
            // After rounding, a request of all zeros means undo, which restores only records that
            // belong to this owner.
            ObjectSkinBinding.Rounded(hue, saturation, value, out int h, out int s, out int v);
            bool undo = h == 0 && s == 0 && v == 0;

            // The recursive walk includes inactive children; otherwise only systems on root itself
            // are taken.
            if (recursive) root.GetComponentsInChildren(true, _walk);
            else root.GetComponents(_walk);

            int total = 0, shifted = 0, restored = 0;
            foreach (ParticleSystem ps in _walk)
            {
                if (ps == null) continue;
                total++;
                _states.TryGetValue(ps, out State st);
                if (undo)
                {
                    if (st != null && st.Owner == owner)
                    {
                        Restore(st);
                        restored++;
                    }
                    continue;
                }
                // Nothing to do when this owner already holds exactly these rounded values.
                if (st != null && st.Owner == owner && st.H == h && st.S == s && st.V == v)
                    continue;
                if (st == null)
                {
                    st = Capture(ps, root);
                    // Counts newly captured systems only, so retinting systems that are already
                    // tracked neither adds the host component nor logs the shift line.
                    shifted++;
                }
                st.Root = root;
                st.Owner = owner;
                st.H = h;
                st.S = s;
                st.V = v;
                Apply(st);
            }
            _walk.Clear();

            if (shifted > 0 && root.GetComponent<ObjectSkinHost>() == null) root.AddComponent<ObjectSkinHost>();

            if (total == 0 && _warned.Add("none\n" + owner + "\n" + root.name))
                Plugin.Logger.LogWarning(LogTag + " " + owner + ": no particle system under '" + root.name + "'.");
            if (shifted > 0)
                Plugin.Logger.LogInfo(string.Format("{0} {1}: particle colour shift {2} {3} {4} on '{5}': {6} ",
                    LogTag, owner, h, s, v, root.name, total) + "system(s); " + Summary());
            else if (restored > 0)
                Plugin.Logger.LogInfo(LogTag + " " + owner + ": particle colour shift off '" + root.name + "'; " + Summary());
            // Returns the number of systems found, whether or not any of them changed.
            return total;
        }

        internal static int Remove(string owner, GameObject root)
        {
            _scratch.Clear();
            foreach (State st in _states.Values)
                if (st.Owner == owner && (root == null || st.Root == root)) _scratch.Add(st);
            foreach (State st in _scratch) Restore(st);
            int n = _scratch.Count;
            _scratch.Clear();
            if (n > 0)
                Plugin.Logger.LogInfo(LogTag + " " + owner + ": particle colour shift off "
                    + (root != null ? "'" + root.name + "'" : "every object") + ": " + n
                    + " system(s); " + Summary());
            return n;
        }

        // Forgets the states under a dying root without restoring into its
        // torn-down particles.
        internal static void ForgetRoot(GameObject root)
        {
            Transform tr = root.transform;
            _scratch.Clear();
            foreach (State st in _states.Values)
                if (st.System == null || st.Root == root && st.System.transform.IsChildOf(tr))
                    _scratch.Add(st);
            // Drop, not Restore, so nothing is written into particles that are being torn down.
            foreach (State st in _scratch) Drop(st);
            _scratch.Clear();
        }

        // Drop states whose system was destroyed without the root's knowledge.
        internal static void SweepDestroyed()
        {
            _scratch.Clear();
            foreach (State st in _states.Values)
                if (st.System == null) _scratch.Add(st);
            foreach (State st in _scratch) Drop(st);
            _scratch.Clear();
        }

        // --- applying -----------------------------------------------------

        private static State Capture(ParticleSystem system, GameObject root)
        {
            ParticleSystem.TrailModule trails = system.trails;
            State st = new State
            {
                System = system,
                Renderer = system.GetComponent<ParticleSystemRenderer>(),
                Root = root,
                Start = system.main.startColor,
                Lifetime = system.colorOverLifetime.color,
                Speed = system.colorBySpeed.color,
                TrailLifetime = trails.colorOverLifetime,
                TrailOver = trails.colorOverTrail,
            };
            // Overwrites by key, so a recapture of the same system replaces its record.
            _states[system] = st;
            return st;
        }

        private static void Apply(State st)
        {
            ParticleSystem ps = st.System;
            ParticleSystem.MainModule main = ps.main;
            // Start colour is always written; the other modules only when enabled.
            main.startColor = Shifted(st.Start, st);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            if (col.enabled) col.color = Shifted(st.Lifetime, st);
            ParticleSystem.ColorBySpeedModule spd = ps.colorBySpeed;
            if (spd.enabled) spd.color = Shifted(st.Speed, st);
            ParticleSystem.TrailModule trails = ps.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Shifted(st.TrailLifetime, st);
                trails.colorOverTrail = Shifted(st.TrailOver, st);
            }
            // Runs after the gradients, so a texture that fails to draw still leaves the colours
            // shifted.
            ApplyTexture(st);
        }

        private static void ApplyTexture(State st)
        {
            ParticleSystemRenderer r = st.Renderer;
            if (r == null) return;

            Material current = r.sharedMaterial;
            // When something else has put a material on the renderer, that material becomes the
            // source from then on.
            if (current != null && current != st.Copy)
            {
                // The renderer holds a material other than our copy: it
                // becomes the new source and any old copy is destroyed.
                st.Source = current;
                if (st.Copy != null) Object.Destroy(st.Copy);
                st.Copy = null;
            }

            // The old variant is released only at the end, after the new one's Users is raised;
            // when the same variant comes back, its count goes up and then down and never reaches
            // zero, so its texture is not pooled while still bound.
            TexVariant old = st.Tex;
            st.Tex = null;

            Texture source = null;
            if (st.Source != null && st.Source.HasProperty(MainTexId)) source = st.Source.GetTexture(MainTexId);
            // Only hue and saturation recolour the texture; a value-only shift such as (0,0,30)
            // leaves the source texture and material in place.
            if (source != null && (st.H != 0 || st.S != 0)) st.Tex = TextureFor(source, st.H, st.S);

            if (st.Tex != null)
            {
                st.Tex.Users++;
                if (st.Copy == null)
                    st.Copy = new Material(st.Source)
                    {
                        name = st.Source.name + " (object colour)",
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                st.Copy.SetTexture(MainTexId, st.Tex.Rt);
                if (r.sharedMaterial != st.Copy) r.sharedMaterial = st.Copy;
            }
            else if (st.Copy != null && r.sharedMaterial == st.Copy && st.Source != null)
            {
                r.sharedMaterial = st.Source;
            }

            if (old != null) Release(old);
        }

        private static TexVariant TextureFor(Texture source, int h, int s)
        {
            var key = (source.GetInstanceID(), h, s);
            // The Source check guards against a stale entry whose instance ID now matches a
            // different texture; such an entry is replaced below.
            if (_textures.TryGetValue(key, out TexVariant t) && t.Source == source) return t;
            // The pooled render texture takes the source's size and its wrap and filter modes, so
            // sampling behaves as it did on the original.
            RenderTexture rt = ObjectSkinBinding.TakeRt(source.width, source.height);
            rt.wrapMode = source.wrapMode;
            rt.filterMode = source.filterMode;
            if (!ObjectSkinBinding.DrawShift(source, rt, h, s, 0))
            {
                // When the draw fails the render texture goes back to the pool and null is
                // returned, so no variant is stored.
                ObjectSkinBinding.PoolRt(rt);
                return null;
            }
            // Starts with zero users; ApplyTexture adds the first.
            t = new TexVariant { Key = key, Source = source, Rt = rt };
            _textures[key] = t;
            return t;
        }

        private static void Release(TexVariant t)
        {
            if (--t.Users > 0) return;
            // The entry is removed only if it is still this object, so a newer variant stored
            // under the same key stays cached.
            if (_textures.TryGetValue(t.Key, out TexVariant cur) && ReferenceEquals(cur, t))
                _textures.Remove(t.Key);
            // Returned to the binding's pool rather than destroyed.
            ObjectSkinBinding.PoolRt(t.Rt);
            t.Rt = null;
        }

        // --- reverting ----------------------------------------------------

        private static void Restore(State st)
        {
            ParticleSystem ps = st.System;
            if (ps != null)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = st.Start;
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled) col.color = st.Lifetime;
                ParticleSystem.ColorBySpeedModule spd = ps.colorBySpeed;
                if (spd.enabled) spd.color = st.Speed;
                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = st.TrailLifetime;
                    trails.colorOverTrail = st.TrailOver;
                }
                // The source material is put back only if the renderer still shows our copy; a
                // material set by something else is left alone.
                if (st.Renderer != null && st.Copy != null && st.Renderer.sharedMaterial == st.Copy && st.Source != null)
                    st.Renderer.sharedMaterial = st.Source;
            }
            Drop(st);
        }

        private static void Drop(State st)
        {
            if (st.Copy != null) Object.Destroy(st.Copy);
            st.Copy = null;
            if (st.Tex != null) Release(st.Tex);
            st.Tex = null;
            // A destroyed system compares equal to null in Unity but is still a real reference, so
            // ReferenceEquals lets its key be removed from _states.
            if (!ReferenceEquals(st.System, null)) _states.Remove(st.System);
        }

        // --- colour math --------------------------------------------------

        private static ParticleSystem.MinMaxGradient Shifted(ParticleSystem.MinMaxGradient g, State st)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shifted(g.color, st));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shifted(g.colorMin, st), Shifted(g.colorMax, st));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shifted(g.gradientMin, st), Shifted(g.gradientMax, st));
                // Covers the single-gradient and random-colour modes, which both keep their
                // colours in gradient; the original mode is copied back.
                default:
                    ParticleSystem.MinMaxGradient m =
                        new ParticleSystem.MinMaxGradient(Shifted(g.gradient, st)) { mode = g.mode };
                    return m;
            }
        }

        // A fresh Gradient per call, so the captured gradient is never
        // modified.
        private static Gradient Shifted(Gradient g, State st)
        {
            if (g == null) return null;
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shifted(keys[i].color, st);
            var copy = new Gradient { mode = g.mode };
            // Only the colour keys are shifted; the alpha keys are passed through unchanged.
            copy.SetKeys(keys, g.alphaKeys);
            return copy;
        }

        private static Color Shifted(Color c, State st)
        {
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            // Hue wraps around: with H=180, red at hue 0 becomes 0.5, which is cyan, and hue 0.8
            // becomes 0.3.
            hue = Mathf.Repeat(hue + st.H / 360f, 1f);
            // Saturation scales by a percentage: S=50 turns 0.6 into 0.9 and 0.8 into 1 after
            // clamping; S=-100 gives grey.
            sat = Mathf.Clamp01(sat * (1f + st.S / 100f));
            // Value has only a lower bound: V=50 turns 0.8 into 1.2, which the HDR conversion
            // below keeps above 1; V=-100 gives black.
            val = Mathf.Max(0f, val * (1f + st.V / 100f));
            Color n = Color.HSVToRGB(hue, sat, val, true);
            n.a = c.a;
            return n;
        }

        private static string Summary()
        {
            long bytes = 0;
            foreach (TexVariant t in _textures.Values)
                if (t.Rt != null) bytes += (long)t.Rt.width * t.Rt.height * 4;
            return string.Format("{0} particle system(s), {1} texture(s), {2} KB",
                _states.Count, _textures.Count, bytes >> 10);
        }

        internal static string VramReport() => "particle colours " + Summary();
    }
}
