/*
 * Keeps replaced clips from restarting at game sites that compare the clip playing with a clip the
 * game has stored. ApplyPatches resolves the game's private fields by reflection and attaches a
 * prefix, and most of the time a finalizer, to each site. Each prefix asks AudioHandler.Heard for
 * the clip to play and writes it into the stored field only when it differs, keeping the stock
 * clip in __state or a static list. The finalizer writes the stock clip back after the call.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Stitchwork.Handlers
{
    // Some game code compares the clip it is playing against the clip it has stored, and restarts or fades out
    // any sound that doesn't match. At each such site the replacement is swapped in just for the call, and the
    // stock clip is restored right after it.
    internal static class AudioClipSites
    {
        /// <summary>
        /// Each stays null when this game build lacks the field, and the site that needs it then
        /// gets a null target and is never patched, so its prefix never runs with a missing
        /// accessor.
        /// </summary>
        private static System.Reflection.FieldInfo _atmosChannels;
        private static System.Reflection.FieldInfo _overrideCurrent;
        private static HarmonyLib.AccessTools.FieldRef<object, UnityEngine.AudioClip> _atmosClip;
        private static HarmonyLib.AccessTools.FieldRef<object, UnityEngine.AudioClip> _relicClip;
        private static System.Reflection.FieldInfo _movingClips;
        private static HarmonyLib.AccessTools.FieldRef<object, UnityEngine.AudioClip> _movingClip;
        /// <summary>
        /// _sites counts every site tried and _patched only the ones found; both feed only the log
        /// line.
        /// </summary>
        private static int _sites;
        private static int _patched;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ApplyPatches(Harmony harmony)
        {
            _movingClips = AccessTools.Field(typeof(AudioSourceMovingClips), "clips");
            // The "clips" field is an array, so the AudioClip field is looked up on its element
            // type.
            var _movingClipField = _movingClips == null ? null : AccessTools.Field(_movingClips.FieldType.GetElementType(), "AudioClip");
            if (_movingClipField != null) _movingClip = AccessTools.FieldRefAccess<AudioClip>(_movingClipField.DeclaringType, _movingClipField.Name);
            Patch(harmony, _movingClipField == null ? null : AccessTools.Method(typeof(AudioSourceMovingClips), "LateUpdate"), "MovingPrefix", "MovingFinalizer");
            _atmosChannels = AccessTools.Field(typeof(AtmosCue), "channelInfos");
            // Both the channel array and the per-channel clip field must exist before
            // BeginApplyAtmosCue is patched.
            var acc = _atmosChannels != null && AccessTools.Field(typeof(AtmosCue.AtmosChannelInfo), "clip") != null;
            if (acc) _atmosClip = AccessTools.FieldRefAccess<AudioClip>(typeof(AtmosCue.AtmosChannelInfo), "clip");
            Patch(harmony, acc ? AccessTools.Method(typeof(AudioManager), "BeginApplyAtmosCue") : null, "AtmosPrefix", "AtmosFinalizer");
            var rlc = AccessTools.Field(typeof(CollectableRelic), "gramaphoneClip") != null;
            if (rlc) _relicClip = AccessTools.FieldRefAccess<AudioClip>(typeof(CollectableRelic), "gramaphoneClip");
            Patch(harmony, rlc ? AccessTools.Method(typeof(CollectionGramaphone), "Play") : null, "RelicPrefix", "RelicFinalizer");
            _overrideCurrent = AccessTools.Field(typeof(OverrideNeedolinLoop), "_current");
            // The parameter types pick the StartSyncedAudio overload taking an AudioSource and an
            // AudioClip.
            Patch(harmony, _overrideCurrent == null ? null : AccessTools.Method(typeof(OverrideNeedolinLoop), "StartSyncedAudio", new System.Type[] { typeof(AudioSource), typeof(AudioClip) }), "OverridePrefix", "OverrideFinalizer");
            // FadeTo and PlayLoop take the clip as an argument, so their prefixes rewrite that
            // argument and no stored field needs restoring.
            Patch(harmony, AccessTools.Method(typeof(InventoryPaneFollowAudio), "FadeTo"), "FadeToPrefix", null);
            Patch(harmony, AccessTools.Method(typeof(SplineRunner), "PlayLoop"), "PlayLoopPrefix", null);
            Plugin.Logger.LogInfo($"[Audio] Clip-compare sites: {_patched} of {_sites} patched.");
        }

        private static void Patch(Harmony harmony, MethodBase target, string prefix, string finalizer)
        {
            _sites++;
            // A missing site is counted but only logged, and ApplyPatches goes on to the rest.
            if (target == null) { Plugin.Logger.LogWarning($"[Audio] A clip-compare site is missing in this game build ({prefix}): a replaced clip there can restart."); return; }
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(AudioClipSites), prefix),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(AudioClipSites), finalizer));
            _patched++;
        }

        // (source holder, the clip field's value to restore after) for the current LateUpdate only.
        private static readonly List<(object holder, AudioClip from)> _movingSwapped = new();

        private static void MovingPrefix(AudioSourceMovingClips __instance)
        {
            // Returns at once when no replacements exist, so the stock clips stay untouched.
            if (!AudioHandler.HasAudioReplacements || _movingClips.GetValue(__instance) is not object[] sources) return;
            foreach (var src in sources)
            {
                if (src == null) continue;
                ref var clip = ref _movingClip(src);
                var got = AudioHandler.Heard(clip);
                // Only changed sources are recorded, so the finalizer restores nothing else.
                if (got != clip) { _movingSwapped.Add((src, clip)); clip = got; }
            }
        }

        /// <summary>
        /// As a Harmony finalizer this runs even when LateUpdate throws. Clearing the shared list
        /// afterwards lets the next call start empty.
        /// </summary>
        private static void MovingFinalizer() { foreach (var (src, from) in _movingSwapped) _movingClip(src) = from; _movingSwapped.Clear(); }

        // The clip each channel held before the swap, restored after the BeginApplyAtmosCue call.
        private static void AtmosPrefix(AtmosCue atmosCue, out AudioClip[] __state)
        {
            // A null state tells the finalizer that no channel was swapped.
            __state = null;
            if (atmosCue == null || !AudioHandler.HasAudioReplacements) return;
            if (_atmosChannels.GetValue(atmosCue) is not object[] channels) return;
            for (var i = 0; i < channels.Length; i++)
            {
                if (channels[i] == null) continue;
                ref var clip = ref _atmosClip(channels[i]);
                var got = AudioHandler.Heard(clip);
                if (got != clip)
                {
                    // Allocated only on the first swap, indexed like the channels. With three
                    // channels and only channel 1 replaced, it holds null, the stock clip, null.
                    __state ??= new AudioClip[channels.Length];
                    __state[i] = clip;
                    clip = got;
                }
            }
        }

        private static void AtmosFinalizer(AtmosCue atmosCue, AudioClip[] __state)
        {
            if (__state == null) return;
            // The channel array is read again from the cue, and slots left null were never
            // swapped.
            var channels = (object[])_atmosChannels.GetValue(atmosCue);
            for (var i = 0; i < __state.Length; i++) if (__state[i] != null) _atmosClip(channels[i]) = __state[i];
        }

        private static void RelicPrefix(CollectableRelic playingRelicAudio, out AudioClip __state)
        {
            __state = null;
            if (playingRelicAudio == null || !AudioHandler.HasAudioReplacements) return;
            ref var clip = ref _relicClip(playingRelicAudio);
            var got = AudioHandler.Heard(clip);
            if (got == clip) return;
            // The stock clip kept here is what RelicFinalizer writes back.
            __state = clip;
            clip = got;
        }

        private static void RelicFinalizer(CollectableRelic playingRelicAudio, AudioClip __state)
        {
            if (__state != null) _relicClip(playingRelicAudio) = __state;
        }

        private static void OverridePrefix(out (OverrideNeedolinLoop, AudioClip) __state)
        {
            __state = default;
            if (!OverrideNeedolinLoop.IsOverridden || !AudioHandler.HasAudioReplacements) return;
            // _current is a static field, so it is read with a null instance.
            var current = (OverrideNeedolinLoop)_overrideCurrent.GetValue(null);
            if (current == null) return;
            var clip = current.NeedolinClip;
            var got = AudioHandler.Heard(clip);
            if (got == clip) return;
            __state = (current, clip);
            current.NeedolinClip = got;
        }

        private static void OverrideFinalizer((OverrideNeedolinLoop, AudioClip) __state)
        {
            // The default tuple has a null Item1, so nothing is restored when the prefix made no
            // swap.
            if (__state.Item1 != null) __state.Item1.NeedolinClip = __state.Item2;
        }

        private static void FadeToPrefix(ref AudioClip newClip) => newClip = AudioHandler.Heard(newClip);
        private static void PlayLoopPrefix(ref AudioClip clip) => clip = AudioHandler.Heard(clip);
    }
}
