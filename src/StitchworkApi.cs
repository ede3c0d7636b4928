/*
 * Gives other mods one entry point whose nested Conditions, Fonts and ObjectSkins classes check
 * readiness, owner, arguments and the calling thread before handing work to Packs.RuleMods,
 * FontHandler, ObjectSkinBinding and ObjectParticleColour. Members record their outcome through
 * Done, which stores one result word per owner in _last for LastResult to read back. Failures go
 * through WarnOnce or Fault, which log each distinct key once per session and turn a thrown
 * exception into a zero or false result. BindMainThread must run before any guarded member can
 * pass its thread check. The older instance-skin members and the StitchworkInstanceSkin component
 * all act under the single owner string LegacyOwner.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork
{
    /// <summary>
    /// Non-breaking API surface for other mods. Add-only, stable contract.
    ///
    /// How to use (other mods):
    ///   1) Soft dependency on Stitchwork's plugin GUID.
    ///   2) Read StitchworkApi.Version (0 = Stitchwork not loaded).
    ///   3) Call methods below. To swap a sprite on ONLY one enemy instance (not its whole type),
    ///      use StitchworkApi.ObjectSkins.SwapTexture.
    /// </summary>
    public static class StitchworkApi
    {
        /// <summary>
        /// The version of this contract, not of Stitchwork.
        ///
        /// 0   Stitchwork is not loaded.
        /// 1   Has, LastResult, Conditions, Fonts, ObjectSkins, InstanceSkinsReady,
        ///     ApplyInstanceSkin, RemoveInstanceSkin, ClearInstanceSkins, StitchworkInstanceSkin.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>The version of this contract: see <see cref="ApiVersion"/>.</summary>
        public static int Version => ApiVersion;

        /// <summary>
        /// True if a feature is ready in this Stitchwork.
        /// Ask this before calling a member that may not be ready.
        /// </summary>
        public static bool Has(string feature)
        {
            // No case matches null, so a null or unknown feature name falls through to false. Each
            // known name reads the same property that the matching members test, so Has("fonts")
            // and Fonts.Ready always give the same answer.
            switch (feature)
            {
                case "conditions": return Conditions.Ready;
                case "object-skins.swap": return ObjectSkins.SwapReady;
                case "object-skins.colour": return ObjectSkins.ColourReady;
                case "object-skins.particle-colour": return ObjectSkins.ParticleReady;
                case "fonts": return Fonts.Ready;
                // LastResult depends on no readiness flag: _last and its lock exist from type
                // load, so this name is reported ready in every build that has the method.
                case "last-result": return true;
            }
            return false;
        }

        /// <summary>
        /// What the last call to `owner`'s member returned: `ok`, `nothing`, `not-ready`,
        /// `bad-argument`, `wrong-thread`, `fault`, `no-object`, `no-renderer`, `no-material`,
        /// or `none` if it never called one.
        ///
        /// `not-ready`: this Stitchwork is an older build than the mod was written against.
        /// </summary>
        public static string LastResult(string owner)
        {
            // Done writes _last under this same lock, so a read here never overlaps a write from
            // another thread.
            lock (_last)
            {
                string v;
                // A null owner, or an owner no call has recorded under yet, gives "none". An owner
                // that is set gives the word from its most recent recorded call, whatever member
                // that was.
                return owner != null && _last.TryGetValue(owner, out v) ? v : "none";
            }
        }

        // ------------------------------------------------------------------
        // Conditions: add-only API contract (exposed via StitchworkApi.cs).
        //
        //   if (StitchworkApi.Version >= 1 && StitchworkApi.Conditions.Ready)
        //       StitchworkApi.Conditions.Register("my.mod.guid", "has_bake", () => MyMod.HasUnlockedBake());
        //
        // Then in rules.stitchwork.json:
        //
        //   "conditions": { "all": ["my.mod.guid:has_bake"] }
        //
        // A condition's owner is your plugin's GUID, not a token you invent: Stitchwork keeps it
        // and checks it, so one mod's token cannot stand in for another's.
        //
        // You detect your own state; Stitchwork asks. It does not poll, so one that reads a
        // save value must call Notify when the value changes, and Notify(owner, "*") when it
        // might have changed anywhere.
        //
        // A condition holds one value. A member that holds several -- an amount, a location list --
        // registers one condition per value, each holding a constant.
        //
        // Only register or unregister from Unity's main thread; the predicate runs there too.
        // ------------------------------------------------------------------

        public static class Conditions
        {
            /// <summary>
            /// Set from inside Stitchwork. While it is false, Check answers not-ready before
            /// looking at any argument.
            /// </summary>
            internal static bool ReadyInternal;

            /// <summary>
            /// Conditions here are add-only: they read live Unity state, nothing is rebuilt.
            /// This is true whenever Stitchwork is loaded.
            /// </summary>
            public static bool Ready => ReadyInternal;

            /// <summary>
            /// Register a predicate that backs one condition.
            /// <paramref name="owner"/> is your plugin's GUID and goes in every rule that uses
            /// this condition. <paramref name="name"/> holds letters, digits and _ only.
            /// </summary>
            public static bool Register(string owner, string name, System.Func<bool> predicate)
            {
                // Check runs before the thread guard, so a bad owner or name is reported as
                // bad-argument even off the main thread. Both guards return false without touching
                // the registry.
                if (!Check("Register", owner, name) || !OnMainThread("Register", owner))
                    return false;
                if (predicate == null)
                {
                    // The key carries owner and name, so a mod that passes null every frame for
                    // one name logs a single line.
                    WarnOnce("null:" + owner + ":" + name,
                        "Register: " + owner + " passed a null predicate for " + name + ".");
                    return Done(owner, "bad-argument", false);
                }
                // Fault always returns 0, so each catch's `!= 0` yields false: a throwing registry
                // call records "fault" and returns false instead of propagating into the caller.
                try
                {
                    // Read before Register, so the info line below appears only the first time an
                    // owner:name pair is registered; registering the same pair again logs nothing.
                    bool newName = !Packs.RuleMods.IsRegistered(owner, name);
                    Packs.RuleMods.Register(owner, name, predicate);
                    // One line per name, not per registration: a mod that holds many in a scene
                    // logs its own summary.
                    if (newName)
                        Plugin.Logger.LogInfo("[StitchworkApi] " + owner + " registered the condition " + owner + ":" + name);
                    return Done(owner, "ok", true);
                }
                catch (System.Exception e) { return Fault("Register", owner, e) != 0; }
            }

            /// <summary>Remove the named condition; returns whether it was registered.</summary>
            public static bool Unregister(string owner, string name)
            {
                if (!Check("Unregister", owner, name) || !OnMainThread("Unregister", owner))
                    return false;
                try
                {
                    // A name that was never registered is not an error: it returns false and
                    // records "nothing", so the return value and the result word always agree.
                    bool removed = Packs.RuleMods.Unregister(owner, name);
                    return Done(owner, removed ? "ok" : "nothing", removed);
                }
                catch (System.Exception e) { return Fault("Unregister", owner, e) != 0; }
            }

            /// <summary>
            /// Say a condition may have changed. Ignored outside gameplay. "*" re-reads them all:
            /// use it about save data on entering gameplay, and from your own Update if a condition
            /// reads something that does not signal.
            /// </summary>
            public static void Notify(string owner, string name)
            {
                if (!Check("Notify", owner, name) || !OnMainThread("Notify", owner))
                    return;
                // Done's return value is discarded; it is called only to record "ok", with 0 as a
                // placeholder because Notify returns nothing.
                try { Packs.RuleMods.Notify(owner, name); Done(owner, "ok", 0); }
                catch (System.Exception e) { Fault("Notify", owner, e); }
            }

            /// <summary>
            /// Remove every condition `owner` registered. Its rules go too, so no rule is left
            /// asking what is not there.
            /// </summary>
            public static int RemoveAll(string owner)
            {
                // Skips Check, because every name of the owner goes and no name needs testing. A
                // not-ready state or an empty owner returns 0 with no log line and no recorded
                // result; only the thread guard records.
                if (!ReadyInternal || string.IsNullOrEmpty(owner) || !OnMainThread("RemoveAll", owner))
                    return 0;
                try
                {
                    // n counts removed conditions: three registered gives 3 and "ok", none gives 0
                    // and "nothing".
                    int n = Packs.RuleMods.RemoveAll(owner);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("Conditions.RemoveAll", owner, e); }
            }

            /// <summary>
            /// Shared by Register, Unregister and Notify. The order is readiness, then owner, then
            /// name, so LastResult shows the first rule that failed.
            /// </summary>
            static bool Check(string member, string owner, string name)
            {
                // With a null owner Done stores nothing, so LastResult(null) stays "none" even
                // after a not-ready call.
                if (!ReadyInternal) return Done(owner, "not-ready", false);
                // Rules write a condition as owner, colon, name, as in "my.mod.guid:has_bake"; an
                // owner holding a colon would make that split ambiguous, so it is refused with the
                // empty case.
                if (string.IsNullOrEmpty(owner) || owner.IndexOf(':') >= 0)
                {
                    // The key holds the member and the bad owner, so each distinct bad owner logs
                    // once per member rather than once per frame.
                    WarnOnce("owner:" + member + ":" + owner,
                        member + ": the owner must be the caller's plugin GUID (got '" + owner + "').");
                    return Done(owner, "bad-argument", false);
                }
                // Which characters a name may hold is decided by Packs.RuleRegistry.IsName, not
                // here; changing that method means changing the warning text below as well.
                if (!Packs.RuleRegistry.IsName(name))
                {
                    WarnOnce("name:" + member + ":" + owner + ":" + name,
                        member + ": " + owner + " passed '" + name +
                        "'; a condition name holds letters, digits and _ only.");
                    return Done(owner, "bad-argument", false);
                }
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Fonts: a mod hands Stitchwork a font file, a rule uses it by name.
        //
        //   if (StitchworkApi.Version >= 1 && StitchworkApi.Fonts.Ready)
        //       StitchworkApi.Fonts.Register(MyPlugin.Guid, "serif", path);
        //
        //   "with_font": "my.mod.guid:serif"
        //
        // `owner` is the caller's plugin GUID and is the whole of the caller's part: it names
        // only this mod's fonts, so one mod cannot remove or shadow another's. The handler
        // owns how the font is loaded and applied. path must be an existing .ttf or .otf.
        // ------------------------------------------------------------------

        public static class Fonts
        {
            /// <summary>
            /// Not enough alone: Ready also needs FontHandler.RegisterBuilt, so both must hold
            /// before any font member acts.
            /// </summary>
            internal static bool ReadyInternal;

            /// <summary>True once the font handler exists in this Stitchwork.</summary>
            public static bool Ready => ReadyInternal && Stitchwork.Handlers.FontHandler.RegisterBuilt;

            /// <summary>
            /// Register <paramref name="path"/> (a .ttf or .otf) under <paramref name="name"/>.
            /// A rule with_font then names it. Returns whether it is known now.
            /// </summary>
            public static bool Register(string owner, string name, string path)
            {
                // The thread guard uses the "Fonts." prefix, so its warning key differs from that
                // of Conditions.Register called from the same owner.
                if (!Check("Register", owner, name) || !OnMainThread("Fonts.Register", owner))
                    return false;
                try
                {
                    // All four tests must pass. For example "C:\Fonts\Serif.OTF" passes the
                    // extension test because the comparison ignores case, "fonts/serif.ttf" fails
                    // IsPathRooted, and a rooted path to a missing file fails File.Exists.
                    if (string.IsNullOrEmpty(path)
                     || !(path.EndsWith(".ttf", System.StringComparison.OrdinalIgnoreCase)
                           || path.EndsWith(".otf", System.StringComparison.OrdinalIgnoreCase))
                     || !System.IO.Path.IsPathRooted(path)
                     || !System.IO.File.Exists(path))
                    {
                        // The key holds the path, so each distinct bad path for a name logs once.
                        WarnOnce("font-path:" + owner + ":" + name + ":" + path,
                            "Fonts.Register: " + owner + " passed '" + path + "' for '" + name +
                            "'; it must be the full path of an existing .ttf or .otf file.");
                        return Done(owner, "bad-argument", false);
                    }
                    Stitchwork.Handlers.FontHandler.RegisterNamed(owner, name, path);
                    return Done(owner, "ok", true);
                }
                catch (System.Exception e) { return Fault("Fonts.Register", owner, e) != 0; }
            }

            /// <summary>Remove the font <paramref name="name"/> that <paramref name="owner"/> registered.</summary>
            public static bool Unregister(string owner, string name)
            {
                if (!Check("Unregister", owner, name) || !OnMainThread("Fonts.Unregister", owner))
                    return false;
                try
                {
                    // UnregisterNamed's result picks the word: true gives "ok", false "nothing",
                    // and the same bool is returned.
                    bool removed = Stitchwork.Handlers.FontHandler.UnregisterNamed(owner, name);
                    return Done(owner, removed ? "ok" : "nothing", removed);
                }
                catch (System.Exception e) { return Fault("Fonts.Unregister", owner, e) != 0; }
            }

            /// <summary>Remove every font <paramref name="owner"/> registered. For teardown.</summary>
            public static int RemoveAll(string owner)
            {
                // Uses Ready directly instead of Check, so an empty owner, a missing handler or a
                // wrong thread all return 0; only the thread case records a result.
                if (!Ready || string.IsNullOrEmpty(owner) || !OnMainThread("Fonts.RemoveAll", owner))
                    return 0;
                try
                {
                    // n counts the owner's fonts removed: two registered gives 2 and "ok", none
                    // gives 0 and "nothing".
                    int n = Stitchwork.Handlers.FontHandler.UnregisterAllNamed(owner);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("Fonts.RemoveAll", owner, e); }
            }

            /// <summary>
            /// Tests the owner before readiness, unlike Conditions.Check: an empty owner returns
            /// false with only a warning, since there is no owner to record a result under.
            /// </summary>
            static bool Check(string member, string owner, string name)
            {
                if (string.IsNullOrEmpty(owner))
                {
                    WarnOnce("font-owner:" + member, "Fonts." + member + ": the owner must be the caller's plugin GUID.");
                    return false;
                }
                if (!Ready)
                {
                    WarnOnce("font-ready:" + member + ":" + owner,
                        "Fonts." + member + " was called by " + owner + ", but it is not ready in this Stitchwork. The call does nothing.");
                    return Done(owner, "not-ready", false);
                }
                // The warning key includes the rejected name, so each distinct bad name logs once.
                if (!IsFontName(name))
                {
                    WarnOnce("font-name:" + member + ":" + owner + ":" + name,
                        "Fonts." + member + ": " + owner + " passed the name '" + name +
                        "'; a font name holds letters, digits, spaces and _ - . only, 64 at most.");
                    return Done(owner, "bad-argument", false);
                }
                return true;
            }

            static bool IsFontName(string name)
            {
                // "Old Serif-2.0" passes every test. " serif" fails because Trim shortens it, so
                // its length differs. A 65-character name fails the cap. char.IsLetterOrDigit
                // accepts letters of any script, not only ASCII.
                if (string.IsNullOrEmpty(name) || name.Length > 64 || name.Trim().Length != name.Length)
                    return false;
                foreach (char c in name)
                    if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '.')
                        return false;
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Per-instance skins: an API, not a config rule.
        //
        // A rule skins by kind -- "Crawler" means EVERY Crawler. A reskin is often a decision
        // about one of them. So a mod that has its own triggers -- a second death-swap, a
        // duration -- hands an object to Stitchwork to edit.
        // Objects, not kinds: any mod says when; Stitchwork says how.
        //
        // The members below are the first form of this API. They all share one owner, so
        // one mod can remove the skins of another; ObjectSkins replaces them.
        // ------------------------------------------------------------------

        const string LegacyOwner = "StitchworkApi.ApplyInstanceSkin";

        /// <summary>True if ApplyInstanceSkin can swap: the same as ObjectSkins.SwapReady.</summary>
        public static bool InstanceSkinsReady => ObjectSkins.SwapReady;

        /// <summary>
        /// Draw <paramref name="sheet"/> under <paramref name="skinId"/> on every material of
        /// <paramref name="root"/> and its children, on this object only.
        /// </summary>
        [System.Obsolete("Use StitchworkApi.ObjectSkins.SwapTexture: it names its owner, so one mod cannot remove the skins of another.")]
        public static int ApplyInstanceSkin(GameObject root, string skinId, Texture2D sheet)
        {
            return LegacyApply("ApplyInstanceSkin", root, skinId, sheet);
        }

        /// <summary>
        /// Shared by ApplyInstanceSkin and StitchworkInstanceSkin. member only labels warnings;
        /// every result is stored under LegacyOwner, so LastResult(LegacyOwner) shows the latest
        /// legacy call from any mod.
        /// </summary>
        internal static int LegacyApply(string member, GameObject root, string skinId, Texture2D sheet)
        {
            // Unlike ObjectSkins.SwapTexture, the argument check runs first and logs nothing; it
            // only records bad-argument.
            if (root == null || string.IsNullOrEmpty(skinId) || sheet == null)
                return Done(LegacyOwner, "bad-argument", 0);
            if (!ObjectSkins.SwapReady)
            {
                // WarnNotReadyOnce uses its own flag, not _warned, so a single warning per session
                // covers every legacy caller and member.
                WarnNotReadyOnce();
                return Done(LegacyOwner, "not-ready", 0);
            }
            if (!OnMainThread(member, LegacyOwner))
                return 0;
            try
            {
                // Passes recursive true and a null material slot, which is how the summary's
                // "every material of root and its children" is asked for. LastReason is read
                // straight after Swap, so the recorded word describes this call; n is the returned
                // count.
                int n = Stitchwork.Handlers.ObjectSkinBinding.Swap(LegacyOwner, root, true, null, skinId, sheet);
                return Done(LegacyOwner, Stitchwork.Handlers.ObjectSkinBinding.LastReason, n);
            }
            catch (System.Exception e) { return Fault(member, LegacyOwner, e); }
        }

        /// <summary>Put back what ApplyInstanceSkin swapped on <paramref name="root"/>.</summary>
        [System.Obsolete("Use StitchworkApi.ObjectSkins.RemoveSwap.")]
        public static int RemoveInstanceSkin(GameObject root)
        {
            return LegacyRemove("RemoveInstanceSkin", root);
        }

        internal static int LegacyRemove(string member, GameObject root)
        {
            // A null root, a not-ready binding or a wrong thread each return 0; only the thread
            // case records a result.
            if (root == null || !ObjectSkins.SwapReady || !OnMainThread(member, LegacyOwner))
                return 0;
            try
            {
                // A null material slot asks for every swap LegacyOwner holds on root, not one
                // named slot.
                int n = Stitchwork.Handlers.ObjectSkinBinding.RemoveSwap(LegacyOwner, root, null);
                return Done(LegacyOwner, n > 0 ? "ok" : "nothing", n);
            }
            catch (System.Exception e) { return Fault(member, LegacyOwner, e); }
        }

        /// <summary>Put back every skin ApplyInstanceSkin swapped, for every mod that used it.</summary>
        [System.Obsolete("Use StitchworkApi.ObjectSkins.RemoveAll. This member removes the skins of each mod that uses the old members.")]
        public static void ClearInstanceSkins()
        {
            // No root is taken: the removal below covers every object that any legacy caller
            // swapped.
            if (!ObjectSkins.SwapReady || !OnMainThread("ClearInstanceSkins", LegacyOwner))
                return;
            try { int n = Stitchwork.Handlers.ObjectSkinBinding.RemoveAll(LegacyOwner); Done(LegacyOwner, n > 0 ? "ok" : "nothing", n); }
            catch (System.Exception e) { Fault("ClearInstanceSkins", LegacyOwner, e); }
        }

        // A message per failure, not one line for the whole session.
        static int _mainThread = -1;
        /// <summary>
        /// Grows by one key per distinct failure and is never cleared here, so a key logs once for
        /// the life of the process.
        /// </summary>
        static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Maps an owner string to the word of its latest recorded call; each call overwrites the
        /// previous one, so only the latest survives.
        /// </summary>
        static readonly Dictionary<string, string> _last = new Dictionary<string, string>();

        /// <summary>
        /// One message per distinct failure, not per frame -- a mod's Update calls these.
        /// </summary>
        static void WarnOnce(string key, string text)
        {
            bool first;
            // HashSet.Add returns true only for the first caller with a given key; the log call
            // stays outside the lock so logging never holds it.
            lock (_warned) { first = _warned.Add(key); }
            if (first) Plugin.Logger.LogWarning("[StitchworkApi] " + text);
        }

        /// <summary>
        /// Record what a member returned, for `LastResult`, and pass the value through so
        /// a member can end in one line.
        /// </summary>
        static T Done<T>(string owner, string word, T value)
        {
            // For example Done(owner, "ok", 3) stores "ok" and returns 3; a null owner stores
            // nothing and still returns the value.
            if (owner != null) { lock (_last) { _last[owner] = word; } }
            return value;
        }

        /// <summary>An exception escaping a member must not reach an activation path of another mod.</summary>
        static int Fault(string member, string owner, System.Exception e)
        {
            bool first;
            // Keyed on member and owner only, not on the exception, so a second and different
            // exception from the same pair is not logged.
            lock (_warned) { first = _warned.Add("fault:" + member + ":" + owner); }
            if (first)
                Plugin.Logger.LogError("[StitchworkApi] " + member + ", called by " + owner +
                    ", failed inside Stitchwork and did nothing: " + e);
            // Every fault ends as 0 with "fault" recorded; members that return bool compare this 0
            // to turn it into false.
            return Done(owner, "fault", 0);
        }

        /// <summary>
        /// Guards WarnNotReadyOnce; set once and never reset.
        /// </summary>
        static bool _warnedNotReady;

        /// <summary>One guard for every member: is this Unity's main thread.</summary>
        static bool OnMainThread(string member, string owner)
        {
            // _mainThread starts at -1 and ManagedThreadId is positive, so until BindMainThread
            // has run every guarded member fails here.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == _mainThread)
                return true;
            // Records before warning, so LastResult shows wrong-thread even when the warning
            // itself is suppressed as a repeat.
            Done<int>(owner, "wrong-thread", 0);
            // Keyed by member and owner, so a mod calling from a worker each frame logs one line
            // per member.
            WarnOnce("thread:" + member + ":" + owner,
                member + " was called by " + owner + " off the main thread; it did nothing. " +
                "Call it from Unity's main thread.");
            return false;
        }

        /// <summary>Called by Plugin.Awake: the main thread's identity.</summary>
        internal static void BindMainThread() { _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId; }

        static void WarnNotReadyOnce()
        {
            // Checked and set without a lock; a second warning can appear only if two threads
            // reach it together.
            if (_warnedNotReady) return;
            _warnedNotReady = true;
            Plugin.Logger.LogWarning("[StitchworkApi] ApplyInstanceSkin called, but the instance-skin mechanism is not ready in this build (InstanceSkinsReady == false). The call is a safe no-op. This warning prints once per session.");
        }

        // ------------------------------------------------------------------
        // Object skins: swap what is drawn, on THIS object only.
        //
        // Every member here logs its own failure ONCE and returns 0 -- including a throw.
        // A mod that calls this every frame must not make Update throw. Each also records
        // its result under the caller's GUID: `Has("object-skins.swap")` says the API is
        // ready, `LastResult` says what a call **did** -- `not-ready` says Stitchwork is
        // older than the mod.
        // ------------------------------------------------------------------
        public static class ObjectSkins
        {
            /// <summary>
            /// Set from inside Stitchwork. Every readiness property below needs it together with
            /// its own handler checks.
            /// </summary>
            internal static bool ReadyInternal;

            /// <summary>Swapping textures is present and its Harmony hooks are in.</summary>
            public static bool SwapReady => ReadyInternal
                && Stitchwork.Handlers.ObjectSkinBinding.SwapBuilt
                && Stitchwork.Handlers.ObjectSkinBinding.Patched;

            /// <summary>Colour shifting is present and its Harmony hooks are in.</summary>
            public static bool ColourReady => ReadyInternal
                && Stitchwork.Handlers.ObjectSkinBinding.ColourBuilt
                && Stitchwork.Handlers.ObjectSkinBinding.Patched
                && Stitchwork.Util.TexUtil.ColourShiftMaterial != null;

            /// <summary>Shifting a particle system's start colour is present.</summary>
            public static bool ParticleReady => ReadyInternal
                && Stitchwork.Handlers.ObjectParticleColour.Built;

            /// <summary>
            /// The materials an object has, as `"Renderer/Material"` names, in the order
            /// `SwapTexture` and `ShiftColour` take there. For telling one material's slot
            /// from another.
            /// </summary>
            public static string[] Materials(GameObject root, bool recursive)
            {
                // Materials takes no owner, so its thread and fault results are stored under the
                // fixed string "a caller", shared by every mod that calls it. Failure gives an
                // empty array, never null.
                if (!ReadyInternal || root == null || !OnMainThread("Materials", "a caller"))
                    return new string[0];
                try { return Stitchwork.Handlers.ObjectSkinBinding.Materials(root, recursive); }
                catch (System.Exception e) { Fault("Materials", "a caller", e); return new string[0]; }
            }

            /// <summary>
            /// Draw <paramref name="sheet"/> under <paramref name="sheetId"/> wherever
            /// <paramref name="root"/> draws <paramref name="material"/>, on this object only.
            /// <paramref name="material"/> names a slot: renderer name + "/" + material name,
            /// so one object can be re-skinned material by material.
            /// Returns what it changed; 0 with a logged line if it could not.
            /// </summary>
            public static int SwapTexture(string owner, GameObject root, bool recursive,
                                          string material, string sheetId, Texture2D sheet)
            {
                // Usable runs first, so owner, readiness and thread are checked before the
                // arguments.
                if (!Usable("SwapTexture", owner, SwapReady)) return 0;
                if (root == null || string.IsNullOrEmpty(material) ||
                    string.IsNullOrEmpty(sheetId) || sheet == null)
                {
                    // The key is the owner alone, so after one argument warning from an owner,
                    // later different argument mistakes in SwapTexture from that owner are not
                    // logged again.
                    WarnOnce("skins-args:" + owner,
                        "ObjectSkins.SwapTexture: " + owner + " passed no object, material, sheet id or sheet.");
                    return Done(owner, "bad-argument", 0);
                }
                try
                {
                    int n = Stitchwork.Handlers.ObjectSkinBinding.Swap(owner, root, recursive, material, sheetId, sheet);
                    // The word comes from the binding's LastReason, so it can be no-object,
                    // no-renderer or no-material as well as ok, read before any other binding call
                    // can change it.
                    return Done(owner, Stitchwork.Handlers.ObjectSkinBinding.LastReason, n);
                }
                catch (System.Exception e) { return Fault("SwapTexture", owner, e); }
            }

            /// <summary>
            /// Draw the object's material recoloured on THIS object only.
            /// <paramref name="material"/> null covers every material the object draws;
            /// otherwise it names one as `"Renderer/Material"`. 0 with a logged line if it
            /// could not (`no-renderer`, `no-material`).
            /// </summary>
            public static int ShiftColour(string owner, GameObject root, bool recursive,
                                          string material, float hue, float saturation, float value)
            {
                if (!Usable("ShiftColour", owner, ColourReady)) return 0;
                // IsNumber refuses NaN and both infinities; no range is checked here, so a hue
                // such as 720 goes on to the handler unchanged.
                if (root == null || !IsNumber(hue) || !IsNumber(saturation) || !IsNumber(value))
                {
                    WarnOnce("colour-args:" + owner,
                        "ObjectSkins.ShiftColour: " + owner + " passed no object, or a value that is not a number.");
                    return Done(owner, "bad-argument", 0);
                }
                try
                {
                    // An empty string is treated like null, so "" also means every material the
                    // object draws.
                    if (material == "") material = null;
                    int n = Stitchwork.Handlers.ObjectSkinBinding.ShiftColour(owner, root, recursive,
                                                                      material, hue, saturation, value);
                    return Done(owner, Stitchwork.Handlers.ObjectSkinBinding.LastReason, n);
                }
                catch (System.Exception e) { return Fault("ShiftColour", owner, e); }
            }

            /// <summary>
            /// Finite floats only: float.NaN, PositiveInfinity and NegativeInfinity all give false.
            /// </summary>
            static bool IsNumber(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

            /// <summary>
            /// Draw the object's particles under that hue, saturation and brightness too.
            /// </summary>
            public static int ShiftParticleColour(string owner, GameObject root, bool recursive,
                                                  float hue, float saturation, float value)
            {
                if (!Usable("ShiftParticleColour", owner, ParticleReady)) return 0;
                if (root == null || !IsNumber(hue) || !IsNumber(saturation) || !IsNumber(value))
                {
                    WarnOnce("particle-args:" + owner,
                        "ObjectSkins.ShiftParticleColour: " + owner + " passed no object, or a value that is not a number.");
                    return Done(owner, "bad-argument", 0);
                }
                try
                {
                    int n = Stitchwork.Handlers.ObjectParticleColour.Shift(owner, root, recursive,
                                                                           hue, saturation, value);
                    // Unlike SwapTexture and ShiftColour, the word comes from the count: any
                    // change gives "ok", none gives "nothing".
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("ShiftParticleColour", owner, e); }
            }

            /// <summary>
            /// Put the texture back and stop editing: for when the object leaves active
            /// duty, or never returns.
            /// </summary>
            public static int RemoveSwap(string owner, GameObject root, string material)
            {
                // A null root returns 0 with nothing recorded; Usable has already recorded
                // not-ready or wrong-thread where those apply.
                if (!Usable("RemoveSwap", owner, SwapReady) || root == null) return 0;
                try
                {
                    // "" is turned into null, the value that stands for every slot the owner
                    // swapped on root.
                    if (material == "") material = null;
                    int n = Stitchwork.Handlers.ObjectSkinBinding.RemoveSwap(owner, root, material);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("RemoveSwap", owner, e); }
            }

            /// <summary>Stop shifting the colour and let it go.</summary>
            public static int RemoveColour(string owner, GameObject root, string material)
            {
                // Gated on ColourReady rather than SwapReady, so it works in a build where only
                // colour shifting is present.
                if (!Usable("RemoveColour", owner, ColourReady) || root == null) return 0;
                try
                {
                    // As in RemoveSwap, "" is treated the same as null.
                    if (material == "") material = null;
                    int n = Stitchwork.Handlers.ObjectSkinBinding.RemoveColour(owner, root, material);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("RemoveColour", owner, e); }
            }

            /// <summary>Give the particle colour back.</summary>
            public static int RemoveParticleColour(string owner, GameObject root)
            {
                // Gated on ParticleReady, and removes whatever this owner shifted on root.
                if (!Usable("RemoveParticleColour", owner, ParticleReady) || root == null) return 0;
                try
                {
                    int n = Stitchwork.Handlers.ObjectParticleColour.Remove(owner, root);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("RemoveParticleColour", owner, e); }
            }

            /// <summary>
            /// Remove everything that mod did, across the scene, on every feature at once.
            /// Call it when the mod is disabled, BEFORE destroying anything it owns.
            /// 0 ("nothing") if it never applied one.
            /// </summary>
            public static int RemoveAll(string owner)
            {
                // Ready when any one feature is, so an owner can clean up even in a build that has
                // only one of them.
                if (!Usable("RemoveAll", owner, SwapReady || ColourReady || ParticleReady)) return 0;
                try
                {
                    // Sums both handlers: for example three swaps or colour shifts and two
                    // particle edits give 5 and "ok". The particle edits are removed with a null
                    // root, the scene-wide form this member describes.
                    int n = Stitchwork.Handlers.ObjectSkinBinding.RemoveAll(owner)
                          + Stitchwork.Handlers.ObjectParticleColour.Remove(owner, null);
                    return Done(owner, n > 0 ? "ok" : "nothing", n);
                }
                catch (System.Exception e) { return Fault("ObjectSkins.RemoveAll", owner, e); }
            }

            /// <summary>
            /// Read what a call may proceed with: ready, non-null owner, main thread.
            /// </summary>
            static bool Usable(string member, string owner, bool ready)
            {
                // An empty owner cannot hold a result, so it only warns, with one key per member.
                if (string.IsNullOrEmpty(owner))
                {
                    WarnOnce("skins-owner:" + member, "ObjectSkins." + member + ": the owner must be the caller's plugin GUID.");
                    return false;
                }
                if (!ready)
                {
                    WarnOnce("skins-ready:" + member + ":" + owner,
                        "ObjectSkins." + member + " was called by " + owner +
                        ", but it is not ready in this Stitchwork. The call does nothing.");
                    // Done passes false through, so recording not-ready and refusing the call
                    // happen in one step.
                    return Done(owner, "not-ready", false);
                }
                // Last step, so a wrong thread is reported only once owner and readiness are good.
                return OnMainThread(member, owner);
            }
        }
    }

    /// <summary>
    /// A skin swap a mod gives an instance ITSELF, with no trigger in between.
    ///
    /// Attach under the instance whose rendering is wanted and set the fields before the
    /// first frame. It applies on Start and again on re-enable, and removes its swap when
    /// disabled.
    ///
    /// <c>Sheet</c> is a texture the MOD owns. <c>SheetPath</c> is the same thing from a
    /// PNG file, relative to Plugin.BasePath unless rooted. Set exactly one of them.
    /// </summary>
    public sealed class StitchworkInstanceSkin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Required; Apply refuses to act while it is null or empty.
        /// </summary>
        public string SkinId;
        /// <summary>
        /// Exactly one of Sheet and SheetPath may be set; Apply refuses both set and neither set.
        /// </summary>
        public UnityEngine.Texture2D Sheet;
        public string SheetPath;

        /// <summary>
        /// Unity calls OnEnable before Start on the first activation; this flag keeps that first
        /// OnEnable from applying, so the skin is applied once, from Start.
        /// </summary>
        bool _started;
        /// <summary>
        /// True only when LegacyApply changed at least one thing, so OnDisable removes only after a
        /// swap that took effect.
        /// </summary>
        bool _applied;

        void Start()
        {
            // Set before Apply so that any later OnEnable re-applies even when this first Apply
            // fails.
            _started = true;
            Apply();
        }

        void OnEnable()
        {
            // Runs on each re-enable after Start, so a disable and enable removes and then puts
            // the swap back.
            if (_started) Apply();
        }

        void OnDisable()
        {
            if (!_applied) return;
            // Cleared before the removal call, so a repeat disable does nothing further.
            _applied = false;
            // Removes the LegacyOwner swaps on this object with a null material slot, that is
            // every slot.
            StitchworkApi.LegacyRemove("StitchworkInstanceSkin", gameObject);
        }

        void Apply()
        {
            bool byTexture = Sheet != null;
            bool byPath = !string.IsNullOrEmpty(SheetPath);
            // byTexture == byPath holds both when both are set and when neither is; for example
            // Sheet set together with SheetPath "skin.png" ends here with the warning.
            if (string.IsNullOrEmpty(SkinId) || byTexture == byPath)
            {
                // Logged directly, not through WarnOnce, so each failing Start or re-enable logs
                // again.
                Plugin.Logger.LogWarning("[StitchworkApi] StitchworkInstanceSkin on '"
                    + name + "' needs a SkinId and one of Sheet and SheetPath. It did nothing.");
                return;
            }
            if (byTexture)
            {
                // The mod's own Sheet is passed on as it is, and this component does not destroy
                // it.
                _applied = StitchworkApi.LegacyApply("StitchworkInstanceSkin", gameObject, SkinId, Sheet) > 0;
                return;
            }
            // A relative path such as "skins/a.png" is joined onto Plugin.BasePath; a rooted path
            // is used unchanged.
            string path = System.IO.Path.IsPathRooted(SheetPath)
                        ? SheetPath : System.IO.Path.Combine(Plugin.BasePath, SheetPath);
            // File.Exists is checked first, so a missing file gives null and the warning below
            // without calling the loader.
            var tex = System.IO.File.Exists(path)
                    ? Stitchwork.Util.TexUtil.LoadFromPNG(path, true, false) : null;
            if (tex == null)
            {
                Plugin.Logger.LogWarning("[StitchworkApi] StitchworkInstanceSkin on '" + name
                    + "': no image at '" + path + "'.");
                return;
            }
            // The texture loaded from the file is applied through the same LegacyApply path as a
            // Sheet, and _applied again follows whether anything changed.
            _applied = StitchworkApi.LegacyApply("StitchworkInstanceSkin", gameObject, SkinId, tex) > 0;
            UnityEngine.Object.Destroy(tex);
        }
    }
}
