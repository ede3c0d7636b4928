/*
 * Bridges to the game's GCManager through reflection, so the mod can read its heap figures, move
 * its heap-usage threshold by the size of the mod's own caches, forward its stutter event, route
 * collections through it and label each collection with its caller for the profiler. InitBridge
 * must run once the game's assemblies are loaded: it logs the collector's mode, applies a
 * configured incremental time slice, looks up the members and makes the first threshold
 * adjustment. Until then the reflected members are null, so the readers return -1 or 0, or the
 * plain GC figure. ApplyPatches separately prefixes every ForceCollect overload with the labeling
 * hook.
 */
using System;
using System.Reflection;
using System.Runtime;
using Stitchwork.GUI;
using Stitchwork.Handlers;
using UnityEngine;
using UnityEngine.Scripting;

namespace Stitchwork.Util
{
    internal static class GCUtil
    {
        // --- Reflection bridge to the game's GCManager ---------------------
        private static bool _bridgeInit;
        private static MethodInfo _miMonoUsed, _miMonoTotal, _miMemUsed, _miMemTotal;
        private static PropertyInfo _piThreshold;
        private static MethodInfo _piThresholdSetter;
        /// <summary>
        /// Cache size in MB at the last threshold move; it starts at 0, so the first move adds the
        /// full cache size.
        /// </summary>
        private static double _lastBumpMB;

        /// <summary>The game's GCManager.OnGCStutter, forwarded; subscribed once.</summary>
        public static event Action OnTCGCStutter;

        /// <summary>Call after the game's assemblies are loaded.</summary>
        public static void InitBridge()
        {
            // The flag is set before any lookup, so a second call returns at once even when the
            // first found no GCManager.
            if (_bridgeInit) return;
            _bridgeInit = true;
            // A null type still lets the fingerprint log, with -1 instances, and the time slice
            // still apply; only the bridge lookups below are skipped.
            Type t = Type.GetType("GCManager, Assembly-CSharp");

            // GC fingerprint, always logged.
            Plugin.Logger.LogInfo($"[GCUtil] GC fingerprint: " +
                $"isIncremental={GarbageCollector.isIncremental}, " +
                $"GCMode={GarbageCollector.GCMode}" +
                (GarbageCollector.isIncremental
                    ? $", timeSliceNs={GarbageCollector.incrementalTimeSliceNanoseconds}"
                    : "") +
                $", gcManagerInstances={(t != null ? Resources.FindObjectsOfTypeAll(t).Length : -1)}");

            // A configured time slice applies only when incremental GC is active.
            int sliceMs = Plugin.Config?.IncrementalGCTimeSliceMs ?? 0;
            // An unset config or a value of 0 or less skips this block.
            if (sliceMs > 0)
            {
                if (GarbageCollector.isIncremental)
                {
                    // Example: 2 ms becomes 2,000,000 ns.
                    GarbageCollector.incrementalTimeSliceNanoseconds =
                        (ulong)sliceMs * 1_000_000UL;
                    Plugin.Logger.LogInfo($"[GCUtil] Incremental GC time slice set to {sliceMs} ms (config override)");
                }
                else if (BootConfigGC.LastResult != BootConfigGC.Result.KeyWritten)
                {
                    Plugin.Logger.LogWarning("[GCUtil] IncrementalGCTimeSliceMs is set but incremental GC is NOT active. boot.config has likely lost its gc-max-time-slice line (Steam verify-files restores boot.config). Re-add the line — or leave AutoEnableIncrementalGC on and it self-heals next launch.");
                }
            }

            if (t == null) return;

            _miMonoUsed = t.GetMethod("GetMonoHeapUsage", BindingFlags.Public | BindingFlags.Static);
            _miMonoTotal = t.GetMethod("GetMonoHeapTotal", BindingFlags.Public | BindingFlags.Static);
            _miMemUsed = t.GetMethod("GetMemoryUsage", BindingFlags.Public | BindingFlags.Static);
            _miMemTotal = t.GetMethod("GetMemoryTotal", BindingFlags.Public | BindingFlags.Static);
            _piThreshold = t.GetProperty("HeapUsageThreshold", BindingFlags.Public | BindingFlags.Static);
            // Only the parameterless static Collect is taken; ForceCollect calls it instead of
            // GC.Collect when it is found.
            _miGmCollect = t.GetMethod("Collect", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            // Forward the game's stutter event to our own.
            FieldInfo fOnStutter = t.GetField("OnGCStutter", BindingFlags.NonPublic | BindingFlags.Static);
            if (fOnStutter != null)
            {
                // The forwarder is combined with whatever handlers the field already holds, so the
                // game's own subscribers still run; the init flag keeps it from being added twice.
                Action forward = () => OnTCGCStutter?.Invoke();
                Action existing = (Action)fOnStutter.GetValue(null);
                fOnStutter.SetValue(null, Delegate.Combine(existing, forward));
            }
            // The setter is looked up non-public too, so a property with a private setter can
            // still be moved.
            _piThresholdSetter = _piThreshold?.GetSetMethod(nonPublic: true);

            BumpThresholdForStitchwork();
        }

        /// <summary>Move the game's heap threshold by the change in memory
        /// Stitchwork's caches hold since the last call.</summary>
        public static void BumpThresholdForStitchwork()
        {
            // No-op until InitBridge found a threshold property with a setter.
            if (_piThresholdSetter == null) return;
            // Left alone in incremental mode.
            if (IsIncrementalMode) return;
            // Texture bytes plus file-cache bytes, in MB of 1048576 bytes.
            double now = (T2DLoader.OriginalTextureDataBytes + FileCache.TotalBytes) / 1048576.0;
            double deltaMB = now - _lastBumpMB;
            // Changes under 1 MB are ignored and _lastBumpMB stays put, so small changes add up:
            // from 100 MB, 100.6 moves nothing, and a later 101.2 raises the threshold by 1.2 MB.
            if (Math.Abs(deltaMB) < 1.0) return;
            double current = TCHeapThresholdMB;
            double next = current + deltaMB;
            // The threshold moves by the delta rather than being set to a fixed value, so changes
            // the game made between calls are kept.
            _piThresholdSetter.Invoke(null, new object[] { next });
            Log.Verbose("[GCUtil] TC heap threshold " + (deltaMB > 0 ? "raised" : "lowered") + " " +
                $"{current:F0}MB → {next:F0}MB  (Stitchwork caches: {now:F0}MB)");
            _lastBumpMB = now;
        }

        /// <summary>
        /// -1 stands for a method the bridge did not find; the unboxing cast needs the game's
        /// method to return a long.
        /// </summary>
        private static long InvokeLong(MethodInfo mi) => mi != null ? (long)mi.Invoke(null, null) : -1;

        /// <summary>GCManager.GetMonoHeapUsage through reflection.
        /// Fallback: plain GC.GetTotalMemory.</summary>
        public static long TCMonoHeapUsed => _miMonoUsed != null ? InvokeLong(_miMonoUsed) : GC.GetTotalMemory(false);
        public static long TCMonoHeapTotal => InvokeLong(_miMonoTotal);
        public static long TCMemUsed => InvokeLong(_miMemUsed);
        public static long TCMemTotal => InvokeLong(_miMemTotal);
        /// <summary>
        /// 0 when the property was not found, which HeapPressure treats as unknown.
        /// </summary>
        public static double TCHeapThresholdMB => _piThreshold != null ? (double)_piThreshold.GetValue(null) : 0;
        public static bool BridgeAvailable => _miMonoUsed != null;

        public static bool IsIncrementalMode => GarbageCollector.isIncremental;

        /// <summary>Mono heap used, as a share of the game's heap threshold;
        /// 0 when the threshold is unknown.</summary>
        public static double HeapPressure
        {
            get
            {
                double threshold = TCHeapThresholdMB;
                if (threshold <= 0) return 0;
                // Example: 300 MB used against a 400 MB threshold gives 0.75.
                return (TCMonoHeapUsed / 1048576.0) / threshold;
            }
        }

        /// <summary>Prefixes every GCManager.ForceCollect so each game-triggered
        /// collect is labeled with its caller.</summary>
        internal static void ApplyPatches(HarmonyLib.Harmony harmony)
        {
            Type t = Type.GetType("GCManager, Assembly-CSharp");
            if (t == null) return;
            // Every static ForceCollect overload, public or not, gets the same prefix.
            foreach (MethodInfo m in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name == "ForceCollect")
                    harmony.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(GCUtil), nameof(GameCollectPrefix)));
            }
        }

        /// <summary>Runs before every ForceCollect: labels the upcoming
        /// collect unless a label is already set.</summary>
        private static void GameCollectPrefix()
        {
            // A label set earlier, such as "stitchwork" from ForceCollect below, is not
            // overwritten.
            if (!DevProfiler.HasCollectLabel) DevProfiler.MarkExpectedCollect(CollectCaller());
        }

        /// <summary>The first caller outside this assembly, named
        /// "game:" or "mod:" + Class.Method.</summary>
        private static string CollectCaller()
        {
            // false skips file and line info; null frames give the unknown label.
            System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace(false).GetFrames();
            if (frames == null) return "game:?";
            foreach (System.Diagnostics.StackFrame f in frames)
            {
                System.Reflection.MethodBase mb = f.GetMethod();
                // A patched method runs as a "DMD<...>" dynamic method: name the
                // patched method instead; compiler-generated nested types carry
                // the real method name in brackets.
                Type dt = mb?.DeclaringType;
                // Frames from this mod's own assembly, and frames with no declaring type, are
                // skipped.
                if (dt == null || dt.Assembly == typeof(GCUtil).Assembly) continue;
                string method = PatchedName(mb.Name);
                if (dt.Name == "GCManager" && (method == "Collect" || method == "ForceCollect"))
                    continue; // GCManager's own collect trigger is not its caller.
                Type ct = dt;
                // Example: a frame in nested type "<Load>d__5" is named after Load and its outer
                // class.
                if (ct.IsNested && ct.Name.StartsWith("<", StringComparison.Ordinal))
                { method = Bracketed(ct.Name) ?? method; ct = ct.DeclaringType; }
                // Assembly-CSharp marks the game's code; any other assembly is labeled as a mod,
                // e.g. "mod:Loader.Start".
                return (ct.Assembly.GetName().Name == "Assembly-CSharp" ? "game:" : "mod:") +
                    ct.Name + "." + (Bracketed(method) ?? method);
            }
            return "game:?";
        }

        /// <summary>The original method's name inside a "DMD&lt;...&gt;" dynamic
        /// method's name: the part after the last "::", else the whole inside.
        /// Other names pass through.</summary>
        private static string PatchedName(string name)
        {
            // Example: "DMD<Foo::Bar>" gives "Bar", and "DMD<Bar>" gives "Bar" too.
            if (!name.StartsWith("DMD<", StringComparison.Ordinal) || name[name.Length - 1] != '>')
                return name;
            int sep = name.LastIndexOf("::", StringComparison.Ordinal);
            if (sep >= 0) return name.Substring(sep + 2, name.Length - sep - 3);
            return name.Substring(4, name.Length - 5);
        }

        private static string Bracketed(string s)
        {
            // The text between a leading '<' and the first '>', or null when there is no such
            // text; "<>x" gives null.
            int b = s.IndexOf('>');
            return s.Length > 0 && s[0] == '<' && b > 1 ? s.Substring(1, b - 1) : null;
        }

        /// <summary>Grow the heap by allocating the given bytes in chunks of
        /// at most 512MB, then collect.</summary>
        public static void PrewarmHeap(long bytes)
        {
            // Example: 1200 MB is allocated as chunks of 512, 512 and 176 MB, each becoming
            // garbage right after KeepAlive, before the closing collect.
            if (bytes <= 0) return;
            long remaining = bytes;
            while (remaining > 0)
            {
                // Capping each chunk at 512 MB keeps the int cast from overflowing.
                int n = (int)Math.Min(remaining, 512L << 20);
                System.GC.KeepAlive(new byte[n]);
                remaining -= n;
            }
            ForceCollect();
        }

        /// <summary>Suggested arena size for this machine, in MB: ~12% of
        /// physical RAM, clamped to 384-1024, times 0.4, clamped to 64-512.</summary>
        public static int SuggestReserveMB()
        {
            int totalMB = SystemInfo.systemMemorySize;
            // Example: 16384 MB of RAM gives a width clamped to 1024, and 1024 × 0.4 gives 409 MB;
            // 2048 MB gives a width clamped up to 384, then 153 MB.
            double width = Math.Clamp(totalMB * 0.12102111566341002, 384.0, 1024.0);
            return (int)Math.Clamp(width * 0.4, 64.0, 512.0);
        }

        private static MethodInfo _miGmCollect;

        /// <summary>Our own collect — routed through the game's GCManager.Collect
        /// whenever it exists.</summary>
        public static void ForceCollect()
        {
            // The label goes first so the profiler can name this collect, unless something has
            // already labeled it.
            if (!DevProfiler.HasCollectLabel) DevProfiler.MarkExpectedCollect("stitchwork");
            if (_miGmCollect != null)
            {
                _miGmCollect.Invoke(null, null);
            }
            else
            {
                // Without GCManager, the mode is set to Enabled for the forced collect and
                // restored after, so a disabled collector still runs this one.
                var saved = GarbageCollector.GCMode;
                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
                GC.WaitForPendingFinalizers();
                GarbageCollector.GCMode = saved;
            }
        }
    }
}
