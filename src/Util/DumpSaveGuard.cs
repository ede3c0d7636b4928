/*
 * Blocks saves, status records, achievements and the menu-style unlock while a full dump runs.
 * ApplyPatches installs Harmony prefixes on those methods; each prefix checks Active, lets the
 * original run when it is false and skips it when it is true. Engage turns the guard on and resets
 * the set of logged kinds, and OnSceneLoaded turns it off when the title scene loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Stitchwork.Util;

// The full dump's save guard: once engaged, no save, autosave, achievement, mode unlock or menu-style unlock is
// written in this process until the game is back at its title screen. Each door is a prefix that skips the game's
// method while the guard is active; the first block of each kind is logged, later ones are silent.
internal static class DumpSaveGuard
{
    internal const string Unit = "Dump save guard";

    internal static bool Active { get; private set; }

    internal static void Engage()
    {
        Active = true;
        // Clearing the set lets each run log its own first blocks and report its own count at the
        // title screen.
        _noted.Clear();
        Plugin.Logger.LogInfo("[DumpGuard] On: no save, autosave, achievement, mode unlock or menu-style unlock until the title screen.");
    }

    internal static void OnSceneLoaded(string scene)
    {
        // Only the scene named Menu_Title ends the guard; any other scene load leaves it on.
        if (!Active || scene != "Menu_Title") return;
        Active = false;
        Plugin.Logger.LogInfo($"[DumpGuard] Off at the title screen ({_noted.Count} kind(s) of write blocked during the run).");
    }

    internal static void ApplyPatches(Harmony harmony)
    {
        // The SaveGame door is the first overload whose first parameter is an int, and it takes
        // SavePrefix, so a completion callback among its arguments still gets an answer.
        var game = typeof(GameManager);
        var achievements = typeof(AchievementHandler);

        // the save itself: skipped while the guard is active, untouched otherwise
        Patch(harmony, AccessTools.FirstMethod(game, m => m.Name == "SaveGame" && m.GetParameters() is { Length: > 0 } p &&
            p[0].ParameterType == typeof(int)), nameof(SavePrefix));

        // status records: map areas and modes unlocked
        Patch(harmony, AccessTools.Method(game, "SetStatusRecordInt"), nameof(HoldPrefix));
        Patch(harmony, AccessTools.Method(game, "SaveStatusRecords"), nameof(HoldPrefix));

        // achievements: awarded or queued
        foreach (var method in new[] { "AwardAchievementToPlayer", "QueueAchievement", "AwardQueuedAchievements" })
            Patch(harmony, AccessTools.Method(achievements, method), nameof(HoldPrefix));

        // the menu-style unlock
        Patch(harmony, AccessTools.Method(typeof(MenuStyleUnlock), "Unlock"), nameof(HoldPrefix));

        // Everything below is patched only for the second game.
        if (GameBridge.IsHK1) return;

        // the second game's further writers: the restore point, the save data, and achievement progress
        Patch(harmony, AccessTools.FirstMethod(game, m => m.Name == "CreateRestorePoint" && m.GetParameters().Length == 3), nameof(SavePrefix));
        Patch(harmony, AccessTools.FirstMethod(game, m => m.Name == "SaveGameData" && m.GetParameters().Length == 4), nameof(SavePrefix));

        foreach (var method in new[] { "UpdateAchievementProgress", "QueueAchievementProgress" })
            Patch(harmony, AccessTools.Method(achievements, method), nameof(HoldPrefix));
    }

    private static void Patch(Harmony harmony, MethodBase target, string prefix)
    {
        // A method this build lacks is logged and skipped, so the remaining doors are still
        // patched.
        if (target is null)
        {
            Plugin.Logger.LogWarning($"[DumpGuard] A save or unlock method is missing in this game build ({prefix}): the full dump cannot guarantee an untouched save here.");
            return;
        }

        harmony.Patch(target, prefix: new HarmonyMethod(typeof(DumpSaveGuard), prefix));
    }

    // a blocked save still answers its first callback with true, so the caller carries on
    private static bool SavePrefix(MethodBase __originalMethod, object[] __args)
    {
        // Harmony fills __originalMethod and __args, and returning false skips the original
        // method; only the first Action<bool> argument is called, once.
        if (!Active) return true;
        Note(__originalMethod);
        foreach (var arg in __args)
            if (arg is Action<bool> done)
            {
                done(true);
                break;
            }
        return false;
    }

    private static bool HoldPrefix(MethodBase __originalMethod)
    {
        if (!Active) return true;
        Note(__originalMethod);
        return false;
    }

    private static void Note(MethodBase m)
    {
        // The kind is the type name plus the method name, so overloads of one method share one log
        // line.
        var kind = $"{m.DeclaringType?.Name}.{m.Name}";
        if (_noted.Add(kind)) Plugin.Logger.LogInfo($"[DumpGuard] Blocked {kind} during the full dump (first of its kind; later ones are silent).");
    }

    private static readonly HashSet<string> _noted = new();
}
