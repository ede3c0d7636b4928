using System.Collections.Generic;
using System.Threading;
using Stitchwork.Packs;
using UnityEngine;

namespace Stitchwork;

/// <summary>
/// Stitchwork's public API. A mod asks "is my dependency here at this version?"
/// and calls what it wants.
/// </summary>
public static class StitchworkApi
{
    /// <summary>
    /// The API version owner mods should ask for.
    /// </summary>
    public const int ApiVersion = 1;

    /// <summary>False in this build: per-instance skins are not implemented.</summary>
    public static bool InstanceSkinsReady => false;

    /// <summary>Make an already-spawned copy of an entity look different.
    /// A safe no-op today; warns once per session.</summary>
    public static int ApplyInstanceSkin(GameObject root, string skinId, Texture2D sheet)
    {
        // Bad arguments return before the warning, so only a well-formed call uses up the single
        // notice.
        if (root == null || string.IsNullOrEmpty(skinId) || sheet == null) return 0;
        WarnNotReadyOnce();
        return 0;
    }

    /// <summary>Remove one <see cref="StitchworkInstanceSkin"/>; a safe no-op today.</summary>
    public static int RemoveInstanceSkin(GameObject root) => root == null ? 0 : 0;

    /// <summary>Undo every per-instance skin; a safe no-op today.</summary>
    public static void ClearInstanceSkins()
    {
    }

    private static bool _warnedNotReady;

    /// <summary>
    /// Manage Stitchwork conditions. Calls off Unity's main thread are refused
    /// with a warning.
    /// </summary>
    public static class Conditions
    {
        /// <summary>
        /// Until this is set, every Conditions call returns false or 0.
        /// </summary>
        internal static bool ReadyInternal;

        /// <summary>True once the condition runtime can register conditions.</summary>
        public static bool Ready => ReadyInternal;

        /// <summary>Register a condition named <paramref name="name"/> under
        /// <paramref name="owner"/> (the calling plugin's GUID), answered by <paramref name="predicate"/>.
        /// False when the runtime is not up, <paramref name="owner"/>/<paramref name="name"/> is not usable,
        /// the call is off the main thread or <paramref name="predicate"/> is null.</summary>
        public static bool Register(string owner, string name, System.Func<bool> predicate)
        {
            // Check runs before the thread test, so calls made before the runtime is ready return
            // false without any warning.
            if (!Check(nameof(Register), owner, name)) return false;
            if (!OnMainThread(nameof(Register), owner)) return false;
            if (predicate == null)
            {
                // The key holds owner and name, so each bad pair warns once per session rather
                // than once per call.
                WarnOnce("null:" + owner + ":" + name, nameof(Register) + ": " + owner
                    + " passed a null predicate for " + name + ".");
                return false;
            }
            RuleMods.Register(owner, name, predicate);
            Plugin.Logger.LogInfo("[StitchworkApi] " + owner + " registered the condition "
                + owner + ":" + name);
            return true;
        }

        /// <summary>Remove one condition <paramref name="owner"/> registered.</summary>
        public static bool Unregister(string owner, string name)
        {
            if (!Check(nameof(Unregister), owner, name)) return false;
            if (!OnMainThread(nameof(Unregister), owner)) return false;
            return RuleMods.Unregister(owner, name);
        }

        /// <summary>Signal that <paramref name="owner"/>'s condition <paramref name="name"/> may have
        /// changed.</summary>
        public static void Notify(string owner, string name)
        {
            if (!Check(nameof(Notify), owner, name)) return;
            if (!OnMainThread(nameof(Notify), owner)) return;
            RuleMods.Notify(owner, name);
        }

        /// <summary>Remove every condition <paramref name="owner"/> registered; returns that count.</summary>
        public static int RemoveAll(string owner)
        {
            // No name is involved here, so Check is skipped, and an empty owner returns 0 without
            // a warning.
            if (!ReadyInternal || string.IsNullOrEmpty(owner)) return 0;
            if (!OnMainThread(nameof(RemoveAll), owner)) return 0;
            return RuleMods.RemoveAll(owner);
        }

        private static bool Check(string member, string owner, string name)
        {
            if (!ReadyInternal) return false;
            // A colon is refused because a condition is written as owner:name, as in the
            // registration log line.
            if (string.IsNullOrEmpty(owner) || owner.IndexOf(':') >= 0)
            {
                WarnOnce("owner:" + member + ":" + owner, member + ": the owner must be the caller's plugin GUID (got '" + owner + "').");
                return false;
            }
            if (!RuleRegistry.IsName(name))
            {
                WarnOnce("name:" + member + ":" + owner + ":" + name, member + ": " + owner + " passed '" + name
                    + "'; a condition name holds letters, digits and _ only.");
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// Starts at -1, which no managed thread id equals, so every guarded call is refused until
    /// BindMainThread has run.
    /// </summary>
    private static int _mainThread = -1;

    private static bool OnMainThread(string member, string owner)
    {
        if (Thread.CurrentThread.ManagedThreadId == _mainThread) return true;
        WarnOnce("thread:" + member + ":" + owner, member + " was called by " + owner
            + " off the main thread; it did nothing. Call it from Unity's main thread.");
        return false;
    }

    /// <summary>
    /// Must run on Unity's main thread, since whichever thread calls it becomes the only one later
    /// calls are accepted from.
    /// </summary>
    internal static void BindMainThread() => _mainThread = Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Keys are never removed, so a warning that has printed once stays silent for the rest of the
    /// session.
    /// </summary>
    private static readonly HashSet<string> _warned = new();

    private static void WarnOnce(string key, string text)
    {
        bool added;
        lock (_warned) added = _warned.Add(key);
        if (added) Plugin.Logger.LogWarning("[StitchworkApi] " + text);
    }

    private static void WarnNotReadyOnce()
    {
        if (_warnedNotReady) return;
        _warnedNotReady = true;
        Plugin.Logger.LogWarning("[StitchworkApi] ApplyInstanceSkin called, but the instance-skin"
            + " mechanism is not implemented in this build (InstanceSkinsReady == false)."
            + " The call is a safe no-op. This warning prints once per session.");
    }
}

/// <summary>
/// Marker applied to an instance-skinned copy.
/// </summary>
public sealed class StitchworkInstanceSkin : MonoBehaviour
{
    public string SkinId;
    public Texture2D Sheet;
    public string SheetPath;
}
