using System;
using System.Collections.Generic;
using System.IO;
using Stitchwork.Packs;
using UnityEngine;

namespace Stitchwork.GUI {
    // Each pack's cover art, decoded one per tick into a size-capped GPU texture.
    internal static class PackCovers {
        public const string DefaultFile = "cover.png";
        private const int MaxSide = 1280;

        // A path resolves to no file when nobody shipped one; the miss is cached too, so the directory is not probed every redraw.
        private static readonly Dictionary<string, string> _files =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, RenderTexture> _done =
            new Dictionary<string, RenderTexture>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Files that could not be read or decoded are not tried again until Clear.
        /// </summary>
        private static readonly HashSet<string> _failed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> _queue = new Queue<string>();
        /// <summary>
        /// Mirrors the queue so a file is queued at most once.
        /// </summary>
        private static readonly HashSet<string> _queued =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Where a pack's art sits: the file named by pack.json's "cover", else cover.png beside pack.json, else cover.png at the package root.
        internal static string FileFor(PackInfo pack) {
            string path;
            if (_files.TryGetValue(pack.Path, out path)) return path;

            string found = null;
            if (!string.IsNullOrEmpty(pack.CoverField)) {
                string named = null;
                try {
                    named = Path.GetFullPath(Path.Combine(pack.Path, pack.CoverField));
                    // A cover path that leads out of the pack's folder is refused.
                    string root = Path.GetFullPath(pack.Path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if (!named.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                        Plugin.Logger.LogWarning($"[PackCovers] '{pack.Name}': pack.json \"cover\" points outside the pack ({pack.CoverField}); ignored.");
                        named = null;
                    }
                } catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) {
                    Plugin.Logger.LogWarning($"[PackCovers] '{pack.Name}': pack.json \"cover\" is not a usable path ({e.Message}); use / between folders.");
                }
                if (named != null && File.Exists(named)) found = named;
                else if (named != null)
                    Plugin.Logger.LogWarning($"[PackCovers] '{pack.Name}': pack.json \"cover\" names a missing file ({pack.CoverField}).");
            }
            if (found == null) {
                string beside = Path.Combine(pack.Path, DefaultFile);
                if (File.Exists(beside)) found = beside;
                else {
                    // Packs of one package may share a single cover at the package root.
                    string root = PackageRoot(pack.Path);
                    if (root != null && File.Exists(beside = Path.Combine(root, DefaultFile))) found = beside;
                }
            }
            // A miss is stored as null, so FileFor answers from the cache until Clear.
            return _files[pack.Path] = found;
        }

        // The folder holding the pack's package; null for a pack directly in the plugins, global packs or customizer folder.
        private static string PackageRoot(string packPath) {
            // Trimming first makes "X/Packs/A/" give "X/Packs" rather than "X/Packs/A".
            string parent = Path.GetDirectoryName(packPath.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(parent)) return null;
            foreach (string loose in new[] { BepInEx.Paths.PluginPath, PackLayout.GlobalPacksRoot, PackLayout.CustomizerRoot })
                if (SamePath(parent, loose)) return null;
            return parent;
        }

        private static bool SamePath(string a, string b) {
            try {
                // Trailing separators are dropped so "a/" and "a" match; a path that cannot be
                // resolved never matches.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return false; }
        }

        // The decoded art, owned here and released when the pack chooser goes away; null until the decode finishes.
        internal static Texture Get(string file) {
            RenderTexture rt;
            if (file == null || !_done.TryGetValue(file, out rt)) return null;
            // A render texture whose contents were lost is destroyed and forgotten, so a later
            // Want decodes the file again.
            if (rt != null && rt.IsCreated()) return rt;
            if (rt != null) UnityEngine.Object.Destroy(rt);
            _done.Remove(file);
            return null;
        }

        internal static void Want(string file) {
            // Skips null, finished, failed and already queued files; HashSet.Add returns false for
            // the last.
            if (file == null || _done.ContainsKey(file) || _failed.Contains(file) || !_queued.Add(file)) return;
            _queue.Enqueue(file);
        }

        // Decode one picture per tick, so opening the chooser with many thumbnails does not stall the redraw.
        internal static string Tick() {
            if (_queue.Count == 0) return null;
            string file = _queue.Dequeue();
            _queued.Remove(file);
            Load(file);
            // Returns the file just handled, whether it loaded or failed, or null when nothing was
            // waiting.
            return file;
        }

        private static void Load(string file) {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                Plugin.Logger.LogWarning($"[PackCovers] Cannot read '{file}': {e.Message}");
                _failed.Add(file);
                return;
            }

            // Decode the image, then copy it to a GPU texture.
            Texture2D src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The 2x2 size is replaced by the image's own; true drops the CPU copy after upload.
            if (!src.LoadImage(bytes, true)) {
                UnityEngine.Object.Destroy(src);
                Plugin.Logger.LogWarning($"[PackCovers] '{file}' is not a PNG or JPG image.");
                _failed.Add(file);
                return;
            }
            // Scale down so the longer side is at most MaxSide.
            float ratio = Mathf.Min(1f, MaxSide / (float)Mathf.Max(src.width, src.height));
            // Max(1, ...) keeps a very thin image valid: 4000x1 scales to 1280x1, not 1280x0.
            int w = Mathf.Max(1, Mathf.RoundToInt(src.width * ratio));
            int h = Mathf.Max(1, Mathf.RoundToInt(src.height * ratio));

            // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing it; only Get
            // and Clear release it.
            RenderTexture rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) {
                name = "StitchworkPackCover",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            rt.Create();
            Graphics.Blit(src, rt);
            // The decoded source is needed only as the blit's input.
            UnityEngine.Object.Destroy(src);

            _done[file] = rt;
            Plugin.Logger.LogDebug($"[PackCovers] Loaded '{file}' ({w}x{h}).");
        }

        // Called when the pack chooser goes: the textures belong to it, and a pack dropped since is simply decoded again next time.
        internal static void Clear() {
            foreach (RenderTexture rt in _done.Values) {
                if (rt == null) continue;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            _done.Clear();
            // Failures and file lookups are forgotten too, so art fixed or added on disk is picked
            // up next time.
            _failed.Clear();
            _files.Clear();
            _queue.Clear();
            _queued.Clear();
        }
    }
}
