/*
 * Init runs once, on the first SetCurrentUnrecorded call, and keeps handles to the library's two
 * static record fields. Each call takes a snapshot of both records, assigns EventSystem.current,
 * and then checks whether the record now holds ours; only then are the snapshots written back.
 * Without the library, or when its record field has another type, _last stays null and the call is
 * a plain assignment.
 */
using System;
using System.Reflection;
using UnityEngine.EventSystems;

namespace Stitchwork.Util
{
    /// <summary>
    /// UniverseLib's EventSystemHelper records the last EventSystem (and input module) that was
    /// current and gives it back later. This bridge writes the library's previous record back
    /// after each Stitchwork assignment, so the library does not keep Stitchwork's EventSystem as
    /// the one that it gives back. It reads via reflection and changes one static field that the
    /// library consults anyway: it creates nothing and patches nothing.
    /// </summary>
    internal static class UniverseLibBridge
    {
        private static bool _init;
        private static FieldInfo _last;
        private static FieldInfo _lastModule;

        /// <summary>
        /// Sets the current EventSystem and writes the library's previous record back.
        /// Falls back to a plain assignment when the library is absent or its fields are gone.
        /// </summary>
        internal static void SetCurrentUnrecorded(EventSystem ours)
        {
            if (!_init)
            {
                Init();
            }

            // Read before the assignment, because the assignment is when the library may overwrite
            // its record with ours.
            object heldES = _last?.GetValue(null), heldModule = _lastModule?.GetValue(null);
            EventSystem.current = ours;

            // Compares references: if the record holds anything other than ours, the library did
            // not record this assignment and is left alone.
            if (_last == null || _last.GetValue(null) != (object)ours)
            {
                return; // nothing recorded: keep the library's record as it is
            }

            _last.SetValue(null, heldES);
            // The module field is optional; when it is missing, only the EventSystem record is
            // restored.
            _lastModule?.SetValue(null, heldModule);
        }

        private static void Init()
        {
            _init = true;

            // Only the first assembly with the prefix that contains the helper type is used;
            // finding it ends the search whether or not its fields match.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name.StartsWith("UniverseLib", StringComparison.Ordinal))
                {
                    var helper = asm.GetType("UniverseLib.Input.EventSystemHelper");

                    if (helper == null)
                    {
                        continue; // an assembly with the prefix but no helper type
                    }

                    _last = helper.GetField("lastEventSystem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    _lastModule = helper.GetField("lastInputModule", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                    // Setting _last to null on a mismatch makes SetCurrentUnrecorded fall back to
                    // a plain assignment.
                    if (_last == null || _last.FieldType != typeof(EventSystem))
                    {
                        _last = null;
                        Plugin.Logger.LogWarning($"[UniverseLib] {asm.GetName().Name} is loaded, but its EventSystem record was not found (a newer version?): a controller can act by itself in the menus after a Stitchwork window closes.");
                        return;
                    }

                    Plugin.Logger.LogInfo($"[UniverseLib] Bridge ready ({asm.GetName().Name} {asm.GetName().Version}): UniverseLib does not keep Stitchwork's EventSystem as the one that it gives back.");
                    return;
                }
            }
        }
    }
}
