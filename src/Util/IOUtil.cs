using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// Process-wide static state lives here: the two one-time log flags, the last editor error and
    /// the unreadable-directory counter are shared by every caller.
    /// </summary>
    public static class IOUtil
    {
        private static bool _longPathLogged;   // one-time info log when the shim engages
        private static bool _editorMissingWarned; // one Warning per outage, re-armed on success
        // Set from the Edit thread-pool worker (start and fallback outcomes).
        // null = no edit attempted yet, or the last edit launched.
        internal static string LastEditorError;

        /// <summary>
        /// Win32 path limit is MAX_PATH = 260 *including* the file name. Past the threshold,
        /// file APIs take the \\?\ form of the fully-normalized path, which lifts most of the limit.
        /// No-op off Windows, on already-prefixed paths, and on paths that are short once normalized.
        /// </summary>
        public static string LongSafe(this string path)
        {
            // Null, empty and anything under 240 chars come back untouched. The check is on the
            // raw input, before normalization.
            if (string.IsNullOrEmpty(path) || path.Length < 240) return path;
            if (System.IO.Path.DirectorySeparatorChar != '\\') return path;  // Mono/macOS/Linux: never
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path; // already prefixed
            // The length is measured again after normalization, because relative segments and ".."
            // change it.
            string full = System.IO.Path.GetFullPath(path);              // normalized first (UNC/device forms differ)
            // The normalized form comes back even without a prefix, so the result is absolute. For
            // example, a 250-char input that normalizes to 245 chars returns those 245 chars.
            if (full.Length < 248) return full; // genuinely short even unprefixed -> no prefix needed
            if (!_longPathLogged)
            {
                _longPathLogged = true;
                Plugin.Logger.LogInfo($"[IO] Long-path shim engaged ({full.Length} chars, Windows MAX_PATH is 260) — using \\\\?\\ form. " +
                    "If file operations still fail, the install is nested too deep (mod-manager profile paths): see the Health strip / wiki troubleshooting.");
            }
            // For example, "C:\mods\...\x.png" becomes "\\?\C:\mods\...\x.png". The prefix only
            // works on a fully normalized path, which is why GetFullPath runs first.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + full.Substring(2);
            return @"\\?\" + full;
        }

        /// <summary>Create the folder if it doesn't exist.</summary>
        public static void EnsureDirectoryExists(string path)
        {
            path = LongSafe(path);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Sanitize a user-supplied label into a filesystem-safe folder name: each invalid char ->
        /// '_', surrounding whitespace and trailing/leading dots/spaces trimmed (Windows rule);
        /// the caller checks for empty.
        /// </summary>
        internal static string SafeFolderName(string name)
        {
            // name must be non-null. For example, "  my:skin. " becomes "my_skin" on Windows,
            // where ':' is invalid. An input of only dots or spaces, such as "...", yields "".
            var chars = name.ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            // Trim() runs first so whitespace outside the dots is gone before the Windows
            // dot/space trim.
            return new string(chars).Trim().Trim('.', ' ');
        }

        /// <summary>
        /// Open a local folder/file in the platform file manager.
        /// Windows: the shell, macOS: open (Finder), Linux: xdg-open.
        /// Process.Start throws on some paths; this never throws.
        /// </summary>
        public static void OpenPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            var platform = Application.platform;    // main thread only; captured for the pool item
            // Detached: Process.Start is kept off the UI thread.
            ThreadPool.QueueUserWorkItem(_ => OpenPathBlocking(platform, path));
        }

        /// <summary>Never owns a thread: every caller detaches first.</summary>
        private static void OpenPathBlocking(RuntimePlatform platform, string path)
        {
            try
            {
                switch (platform)
                {
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        Process.Start("open", $"\"{path}\"");
                        break;
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                        Process.Start("xdg-open", $"\"{path}\"");
                        break;
                    default: // Windows / everything else: the shell handles files and folders
                        // The path itself is the file name, so folders and documents go to their
                        // associated handler.
                        Process.Start(path);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[IO] Could not open '{path}': {e.Message}");
            }
        }

        /// <summary>
        /// Open a file in the user's configured image editor (ExternalImageEditor config),
        /// falling back to the system default app when the setting is empty or the editor
        /// fails to start.
        /// </summary>
        public static void OpenForEdit(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            OpenForEdit(new[] { path });
        }

        /// <summary>
        /// Batched edit: all paths go to one editor invocation as a quoted argument list,
        /// so there is one launch and the focus grant happens exactly once for the lot.
        /// </summary>
        public static void OpenForEdit(IReadOnlyList<string> paths)
        {
            if (paths == null || paths.Count == 0) return;
            // With no config loaded, the editor is treated as unset and every file opens with the
            // default app.
            string editor = Plugin.Config != null ? (Plugin.Config.ExternalImageEditor ?? "").Trim() : "";
            if (editor.Length > 0 && !IsEditorPath(editor)) // batching keeps the validation
            {
                if (!_editorMissingWarned) // once per outage; see field comment
                {
                    _editorMissingWarned = true;
                    Plugin.Logger.LogWarning($"[IO] ExternalImageEditor '{editor}' not found; Edit opens with the system default until the path is fixed.");
                }
                editor = "";
            }

            var platform = Application.platform; // main thread; captured for the pool item
            // This runs on the main thread before any detach, so the default-app branch below
            // benefits as well as the editor launch.
            if (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor)
                EditorWindow.GrantForeground(); // child launch briefly owns the foreground

            if (editor.Length == 0)
            {
                // Each OpenPath queues its own pool item, so N files mean N separate launches,
                // unlike the editor branch.
                for (int i = 0; i < paths.Count; i++) OpenPath(paths[i]); // default verb per file
                return;
            }
            // The flag is re-armed as soon as a configured path validates, before the launch
            // outcome is known. A start failure in LaunchEditorBlocking leaves it untouched.
            _editorMissingWarned = false; // success re-arms the next outage's one warning
            // Process.Start can stall and OpenForEdit is called from the UI thread — detach,
            // like OpenPath. Snapshot the args on the UI thread.
            var sb = new System.Text.StringBuilder();
            // files mirrors the quoted list exactly, skipping empties in both, so the fallback
            // reopens only what the editor was handed. For example, ["a.png", "", "b c.png"] gives
            // "\"a.png\" \"b c.png\"" and two files.
            var files = new List<string>(paths.Count);
            for (int i = 0; i < paths.Count; i++)
            {
                if (string.IsNullOrEmpty(paths[i])) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('"').Append(paths[i]).Append('"');
                files.Add(paths[i]);
            }
            // Nothing is launched when every entry was null or empty.
            if (files.Count == 0) return;
            string argStr = sb.ToString();
            ThreadPool.QueueUserWorkItem(_ => LaunchEditorBlocking(platform, editor, argStr, files));
        }

        /// <summary>True for a usable editor path: an existing file, or a macOS
        /// .app BUNDLE directory (Windows/Linux editors are files; mac users pick .app bundles).</summary>
        public static bool IsEditorPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (File.Exists(path)) return true;
            // The .app test applies only when the path is not a file. A bundle is a directory, so
            // File.Exists alone rejects it.
            return path.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && Directory.Exists(path);
        }

        /// <summary>Never owns a thread: every caller detaches first.</summary>
        private static void LaunchEditorBlocking(RuntimePlatform platform, string editor, string args, List<string> files)
        {
            try
            {
                // Only on Windows is an already-running editor instance looked up, so its
                // window can be brought forward after the launch.
                var isMac = platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor;
                var isWin = platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor;
                // The lookup happens before Process.Start, so any instance found existed before
                // this launch and is not the one being spawned.
                IntPtr priorPid = isWin ? EditorWindow.FindRunning(editor) : IntPtr.Zero;
                // `open -a` hands the bundle the quoted file list, so every file goes to one
                // instance.
                if (isMac && editor.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) // macOS .app BUNDLE: launch via `open`
                    Process.Start("open", $"-a \"{editor}\" {args}");
                else
                    // Everything else: pass the raw path + args through so the editor receives
                    // each file as its own argument; the shell launches it on Windows.
                    Process.Start(new System.Diagnostics.ProcessStartInfo(editor, args) { UseShellExecute = isWin });
                // Fire-and-forget spawns must not be write-only: log what the spawn was handed,
                // not a promise that the image opened.
                LastEditorError = null;
                Plugin.Logger.LogDebug($"[IO] edit: {files.Count} file(s) -> {Path.GetFileName(editor)}");

                // The spawn does not bring an already-running instance's window forward,
                // so explicitly request the foreground for it.
                if (priorPid != IntPtr.Zero)
                {
                    bool raised = EditorWindow.Raise(priorPid);
                    Plugin.Logger.LogInfo(raised
                        ? $"[IO] edit: {Path.GetFileName(editor)} was already open; its window is now in front"
                        : $"[IO] edit: {Path.GetFileName(editor)} was already open; Windows refused to bring its window to the front");
                }
            }
            catch (Exception e)
            {
                // This is written from the pool thread. A later successful launch clears it back
                // to null.
                LastEditorError = e.Message; // surfaced by Health
                Plugin.Logger.LogWarning($"[IO] Could not start editor '{editor}': {e.Message} — opening with the system default instead");
                // every file falls back, not just the first
                foreach (string f in files) OpenPathBlocking(platform, f);
            }
        }

        /// <summary>
        /// Reveal a file in its folder (file manager opened with the file selected where
        /// the platform supports it).
        /// </summary>
        public static void RevealPath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            try
            {
                // Unlike OpenPath, the macOS and Windows starts here run on the calling thread;
                // only the Linux branch detaches, through OpenPath.
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        Process.Start("open", $"-R \"{filePath}\"");
                        break;
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                        // xdg-open on the containing folder
                        OpenPath(Path.GetDirectoryName(filePath));
                        break;
                    default:
                        // /select, opens the containing folder with the file highlighted. The
                        // quotes keep paths with spaces whole.
                        Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[IO] Could not reveal '{filePath}': {e.Message}");
            }
        }

        /// <summary>
        /// Open the deepest existing ancestor directory of the given path.
        /// No-op when no existing ancestor is found.
        /// </summary>
        public static void OpenDeepestExisting(string path)
        {
            string dir = path;
            // This climbs until a directory exists or GetDirectoryName yields null or "". For
            // example, for "C:\mods\a\b.png" with only "C:\mods" present, it opens "C:\mods".
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                dir = Path.GetDirectoryName(dir);
            if (!string.IsNullOrEmpty(dir)) OpenPath(dir);
        }

        /// <summary>
        /// Build a file:// URL from an absolute file path:
        /// backslashes normalized and percent-encoded (spaces etc).
        /// </summary>
        public static string FileUrl(string path)
        {
            // Each segment is escaped (including '#' and '%'), drive colons are kept, and a path
            // that already starts with '/' gets no fourth slash.
            string p = path.Replace("\\", "/");
            var parts = p.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            string escaped = string.Join("/", parts).Replace("%3A", ":");
            return (p.StartsWith("/", StringComparison.Ordinal) ? "file://" : "file:///") + escaped;
        }

        /// <summary>
        /// Width/height of a PNG file from its 24-byte header, 0,0 on any failure.</summary>
        public static (int width, int height) ReadPngDimensions(string path)
        {
            var buf = ReadHead(path, 24);
            if (buf == null || buf.Length < 24) return (0, 0);
            return TryReadPngDimensions(buf, out int w, out int h) ? (w, h) : (0, 0);
        }

        /// <summary>Up to <paramref name="count"/> leading bytes of a file, fewer when it is
        /// shorter; null when it cannot be opened or read.</summary>
        private static byte[] ReadHead(string path, int count)
        {
            try
            {
                using var stream = File.OpenRead(path);
                var buf = new byte[count];
                int total = 0, n;
                while (total < count && (n = stream.Read(buf, total, count - total)) > 0) total += n;
                if (total < count) Array.Resize(ref buf, total);
                return buf;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                          || e is ArgumentException || e is NotSupportedException) { }
            return null;
        }

        /// <summary>
        /// The size a sprite PNG decodes to once its padding border (SpritePad) is taken off, read
        /// from its header. False when the data is not a PNG or carries a damaged padding chunk;
        /// the latter is logged under <paramref name="name"/>.
        /// </summary>
        internal static bool TryReadSpriteSize(byte[] png, out int width, out int height, out SpritePad.Border border, string name)
        {
            var kind = SpritePad.Read(png, out width, out height, out border);
            if (kind == SpritePad.Kind.Unusable)
                Plugin.Logger.LogWarning($"[IO] '{name ?? "?"}' carries a damaged padding chunk; skipped.");
            return kind == SpritePad.Kind.Plain || kind == SpritePad.Kind.Padded;
        }

        /// <summary>TryReadSpriteSize on the first SpritePad.HeaderBytes bytes of a file.</summary>
        internal static bool ReadSpriteSize(string path, out int width, out int height, out SpritePad.Border border)
        {
            var head = ReadHead(LongSafe(path), SpritePad.HeaderBytes);
            if (head == null)
            {
                width = height = 0;
                border = default;
                return false;
            }
            return TryReadSpriteSize(head, out width, out height, out border, Path.GetFileName(path));
        }

        /// <summary>
        /// Bytes 0-7 are the signature, 8-15 are the IHDR length and type, and 16-23 are the width
        /// and height as big-endian 32-bit values.
        /// </summary>
        public static bool TryReadPngDimensions(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 24) return false;

            // PNG signature
            if (data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71 ||
                data[4] != 13 || data[5] != 10 || data[6] != 26 || data[7] != 10)
                return false;

            // IHDR chunk: length(4) = 13, type(4) = "IHDR", then width(4), height(4)
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            // For example, bytes 00 00 01 00 read as 256.
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            // A set top bit makes the shifted int negative, and such values are rejected here
            // along with zero.
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Strip the @-anchor tag from a layer name:
        /// "arrow@r" -> ("arrow", "right-center"), "arrow@P200_100" -> ("arrow", "pivot:200:100").
        /// Returns baseName unchanged and null when no recognized tag is present
        /// (e.g. "email@host" is not a tag).
        /// </summary>
        public static (string Name, string Anchor) ParseAnchorTag(string baseName)
        {
            if (string.IsNullOrEmpty(baseName)) return (baseName, null);
            // Only the last '@' counts. For example, "a@b@r" gives ("a@b", "right-center").
            int at = baseName.LastIndexOf('@');
            // A trailing '@', as in "arrow@", has no tag, so the name is kept whole.
            if (at < 0 || at == baseName.Length - 1) return (baseName, null);

            string tag = baseName.Substring(at + 1);
            // P200_100 = pixel pivot tag: the editor's pixel position of the rendering origin.
            if (tag.Length >= 2 && (tag[0] == 'p' || tag[0] == 'P'))
            {
                int us = tag.IndexOf('_');
                // us > 1 needs at least one character before '_'. int.TryParse accepts a sign, so
                // "arrow@P-5_10" gives "pivot:-5:10".
                if (us > 1 && us < tag.Length - 1
                    && int.TryParse(tag.Substring(1, us - 1), out int px)
                    && int.TryParse(tag.Substring(us + 1), out int py))
                {
                    return (baseName.Substring(0, at), $"pivot:{px}:{py}");
                }
            }
            // A 'P' tag that fails the pivot parse lands here. Being two or more chars long, it is
            // not a tag, and neither is "email@host".
            if (tag.Length != 1) return (baseName, null);
            string anchor;
            // Letters match case-insensitively, so "@R" equals "@r". A lone "@p" hits default and
            // is not a tag.
            switch (char.ToLowerInvariant(tag[0]))
            {
                case 't': anchor = "top-center"; break;
                case 'b': anchor = "bottom-center"; break;
                case 'l': anchor = "left-center"; break;
                case 'r': anchor = "right-center"; break;
                case 'c': anchor = "center"; break;
                default: return (baseName, null);
            }
            return (baseName.Substring(0, at), anchor);
        }

        /// <summary>
        /// Parse a pixel-pivot anchor ("pivot:x:y") produced by <see cref="ParseAnchorTag"/>.
        /// Best-effort: false (px/py 0) on any malformed input.
        /// </summary>
        public static bool TryParsePivotAnchor(string anchor, out int px, out int py)
        {
            px = py = 0;
            if (string.IsNullOrEmpty(anchor) || !anchor.StartsWith("pivot:", StringComparison.Ordinal)) return false;
            var parts = anchor.Split(':');
            // "pivot:200:100" splits into exactly three parts. Extra colons fail the length test.
            return parts.Length == 3 && int.TryParse(parts[1], out px) && int.TryParse(parts[2], out py);
        }

        /// <summary>
        /// Case- and separator-insensitive path equality after normalization.
        /// False when either path is null/empty.
        /// </summary>
        internal static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath exceptions on malformed input propagate to the caller. TrimEnd makes
            // "C:\mods\" equal "C:\mods".
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when both files exist, share a file name, and have equal length.
        /// (Not a content hash — the cheap identity good enough for foreign-file checks.)
        /// IOException/Unauthorized/Argument/NotSupported swallowed -> false;
        /// null/empty either path -> false.
        /// </summary>
        public static bool SameNameAndLength(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Names are compared before touching the disk, so differing names never cost an IO
            // call.
            if (!string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                var ia = new FileInfo(LongSafe(a));
                var ib = new FileInfo(LongSafe(b));
                return ia.Exists && ib.Exists && ia.Length == ib.Length;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        /// <summary>
        /// Benign-duplicate check: same bare file NAME (case-insensitive), same LENGTH, and
        /// byte-identical contents — read through <see cref="FileCache"/>. False on any
        /// name/length disagreement, any IO trouble, or null/empty paths.
        /// </summary>
        public static bool BenignDuplicate(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (!string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                var ia = new FileInfo(LongSafe(a));
                var ib = new FileInfo(LongSafe(b));
                if (!ia.Exists || !ib.Exists || ia.Length != ib.Length) return false;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            // The contents are read only after the names and lengths agree. A null from FileCache
            // counts as "not a duplicate".
            var ca = FileCache.ReadBytes(a);
            var cb = FileCache.ReadBytes(b);
            return ca != null && cb != null && ca.AsSpan().SequenceEqual(cb);
        }

        /// <summary>
        /// Full-content equality for two files: lengths first, then a streaming compare
        /// using the caller's scratch buffers — no full-file load. Any IO failure quietly
        /// reports false.
        /// </summary>
        internal static bool SameFileBytes(string a, string b, byte[] bufA, byte[] bufB)
        {
            try
            {
                // bufferSize 1 turns off FileStream's own buffering, because ReadFull fills the
                // caller's buffers directly. The share flags let files held open by an editor
                // still be compared.
                using var fsA = new FileStream(LongSafe(a), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan);
                using var fsB = new FileStream(LongSafe(b), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan);
                if (fsA.Length != fsB.Length) return false;
                // bufA and bufB should be the same nonzero length. With equal file lengths, each
                // pass then yields equal chunk sizes.
                while (true)
                {
                    int ra = ReadFull(fsA, bufA);
                    int rb = ReadFull(fsB, bufB);
                    // ReadFull fills completely except at EOF, so after the length check a
                    // mismatch here means a file changed mid-read.
                    if (ra != rb) return false;      // chunk lengths differ
                    if (ra == 0) return true;                 // both EOF together: identical
                    if (!bufA.AsSpan(0, ra).SequenceEqual(bufB.AsSpan(0, rb))) return false;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                          || e is ArgumentException || e is NotSupportedException) { return false; }
        }

        // Helper (SameFileBytes): read until the full `buf` is filled or the stream reports EOF,
        // returning the actual byte count so callers can tell chunk lengths apart.
        private static int ReadFull(Stream s, byte[] buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                int n = s.Read(buf, total, buf.Length - total);
                // Zero from Read means EOF, so a short final chunk returns its real count.
                if (n == 0) break;
                total += n;
            }
            return total;
        }

        /// <summary>
        /// True when the file at path has the same LENGTH as bytes and identical CONTENT
        /// (length checked first so a mismatch never reads).
        /// False on any mismatch or IO trouble, or null/empty path or null bytes.
        /// </summary>
        public static bool FileMatchesBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrEmpty(path) || bytes == null) return false;
            try
            {
                var fi = new FileInfo(LongSafe(path));
                // A length mismatch returns before any content read.
                if (!fi.Exists || fi.Length != bytes.Length) return false;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            // This read goes through FileCache, as in BenignDuplicate. A null result counts as "no
            // match".
            var onDisk = FileCache.ReadBytes(path);
            return onDisk != null && onDisk.AsSpan().SequenceEqual(bytes);
        }

        // Metadata-only content proxy for change detection, no content hashing.
        // FNV-1a over (path, last-write-ticks, length) for every matching file under dir,
        // folded into `hash` — files are sorted so the result doesn't depend on listing order.
        internal const ulong HashSeed = 14695981039346656037UL;
        /// <summary>
        /// This is the 64-bit FNV prime, and HashSeed is the matching offset basis.
        /// </summary>
        private const ulong HashPrime = 1099511628211UL;
        private static long _unreadable; // unique value per UNREADABLE dir: never equals a later state
        internal static ulong Hash(ulong hash, string s)
        {
            // Each UTF-16 char is folded as one value, not as its two bytes.
            foreach (char c in s) hash = (hash ^ c) * HashPrime;
            return (hash ^ 0xFFFF) * HashPrime; // separator so "a"+"bc" != "ab"+"c"
        }
        internal static ulong Hash(ulong hash, long value)
        {
            // The value is folded as 8 bytes, low byte first. Arithmetic shift makes -1 fold as
            // eight 0xFF bytes.
            for (int i = 0; i < 8; i++) { hash = (hash ^ unchecked((ulong)(value & 0xFF))) * HashPrime; value >>= 8; }
            return hash;
        }
        internal static ulong HashFiles(ulong hash, string dir, params string[] extensions)
        {
            // A missing directory leaves hash unchanged. An existing but empty one still mixes in
            // its path, so the two states differ.
            if (!Directory.Exists(dir)) return hash;
            // The directory path is mixed in, so the same files under another root give a
            // different value.
            hash = Hash(hash, dir);
            string[] files;
            try { files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A failed listing never reproduces an earlier hash, so an unreadable directory
                // always reads as changed.
                return Hash(hash, ++_unreadable);
            }
            // Sorting makes the result independent of enumeration order across runs and platforms.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                bool match = false;
                // Extensions are matched as case-insensitive suffixes. With no extensions, no file
                // matches and only the directory path contributes.
                foreach (var ext in extensions) if (f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
                if (!match) continue;
                var info = new FileInfo(f);
                // The fold order is path, then write ticks, then length. A file removed between
                // listing and stat contributes the -1 sentinels.
                hash = Hash(Hash(Hash(hash, f), info.Exists ? info.LastWriteTimeUtc.Ticks : -1L), info.Exists ? info.Length : -1L);
            }
            return hash;
        }
    }
}
