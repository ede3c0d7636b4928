using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Stitchwork.Util
{
    /// <summary>
    /// During the full-atlas dump (Log.AtlasDumpActive), blocks anything that writes a user's
    /// save, their records, achievements or unlocks while the levels run one after another on
    /// dummy saves. Engaged only around a dump run, never outside one.
    /// </summary>
    internal static class DumpSaveGuard
    {
        /// <summary>Names of the blocked calls seen this run, one note each.</summary>
        private static readonly HashSet<string> _noted = new();

        /// <summary>
        /// The prefixes stay installed for the whole session. This flag alone decides whether they
        /// block.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>Called as the dump begins.</summary>
        internal static void Engage()
        {
            Active = true;
            // Cleared so each dump run logs the first block of each kind afresh.
            _noted.Clear();
            Plugin.Logger.LogInfo("[DumpGuard] On: no save, autosave, achievement, mode unlock or menu-style unlock until the title screen.");
        }

        /// <summary>Back at the title screen, the guard stands down.</summary>
        internal static void OnSceneLoaded(string scene)
        {
            // Only the title screen ends the guard. Other scene loads during the dump leave it on.
            if (!Active || scene != "Menu_Title")
                return;
            Active = false;
            Plugin.Logger.LogInfo($"[DumpGuard] Off at the title screen ({_noted.Count} kind(s) of write blocked during the run).");
        }

        internal static void ApplyPatches(Harmony harmony)
        {
            Type gm = typeof(GameManager);
            Type ach = typeof(AchievementHandler);

            // SaveGame( int, ... ): a completion callback among its arguments is still sent true
            Patch(harmony, AccessTools.FirstMethod(gm, m =>
                m.Name == "SaveGame" && m.GetParameters() is { Length: > 0 } p && p[0].ParameterType == typeof(int)), "SavePrefix");
            Patch(harmony, AccessTools.Method(gm, "SetStatusRecordInt"), "HoldPrefix");
            Patch(harmony, AccessTools.Method(gm, "SaveStatusRecords"), "HoldPrefix");
            foreach (string m in new[] { "AwardAchievementToPlayer", "QueueAchievement", "AwardQueuedAchievements" })
                Patch(harmony, AccessTools.Method(ach, m), "HoldPrefix");
            // the dummy-save launch still unlocks the per-pack menu styles ( the interface then changes beneath the dump, 1.3.24 )
            Patch(harmony, AccessTools.Method(typeof(MenuStyleUnlock), "Unlock"), "HoldPrefix");

            // On IsHK1 the guard covers only the calls above.
            if (GameBridge.IsHK1)
                return;
            Patch(harmony, AccessTools.FirstMethod(gm, m => m.Name == "CreateRestorePoint" && m.GetParameters().Length == 3), "SavePrefix");
            Patch(harmony, AccessTools.FirstMethod(gm, m => m.Name == "SaveGameData" && m.GetParameters().Length == 4), "SavePrefix");
            foreach (string m in new[] { "UpdateAchievementProgress", "QueueAchievementProgress" })
                Patch(harmony, AccessTools.Method(ach, m), "HoldPrefix");
        }

        private static void Patch(Harmony harmony, MethodBase target, string prefix)
        {
            // A missing target is logged and skipped, and the remaining patches still go on.
            if (target == null)
            {
                Plugin.Logger.LogWarning($"[DumpGuard] A save or unlock method is missing in this game build ({prefix}): the full dump cannot guarantee an untouched save here.");
                return;
            }
            // The prefix is found by name, so the strings passed in must match SavePrefix or
            // HoldPrefix exactly.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(DumpSaveGuard), prefix));
        }

        /// <summary>Blocks the write; a completion callback among the arguments is sent true, as though it had happened.</summary>
        private static bool SavePrefix(MethodBase __originalMethod, object[] __args)
        {
            // Returning true runs the original unchanged.
            if (!Active)
                return true;
            Note(__originalMethod);
            // Only the first Action<bool> is called, so the caller carries on as after a
            // successful save.
            foreach (object a in __args)
                if (a is Action<bool> done)
                {
                    done(true);
                    break;
                }
            // Returning false skips the original method.
            return false;
        }

        /// <summary>Blocks the write with nothing to report back.</summary>
        private static bool HoldPrefix(MethodBase __originalMethod)
        {
            if (!Active)
                return true;
            Note(__originalMethod);
            return false;
        }

        private static void Note(MethodBase m)
        {
            // Keyed by type and method name, so overloads share one note.
            string name = $"{m.DeclaringType?.Name}.{m.Name}";
            if (_noted.Add(name))
                Plugin.Logger.LogInfo($"[DumpGuard] Blocked {name} during the full dump (first of its kind; later ones are silent).");
        }
    }
}
