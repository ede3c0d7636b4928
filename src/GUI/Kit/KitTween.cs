/*
 * Eases float values toward targets against the unscaled clock, so a paused game does not freeze
 * them. KitValue.To records a start value, a start time with any delay added, a duration and an
 * ease, then registers the value with KitTween when it is not already active. KitTween keeps a
 * static list of moving values. On the first Add it builds a persistent object whose Update calls
 * Tick each frame. Tick steps every listed value and drops those whose Step returns false. A zero
 * duration or ReducedMotion snaps through Snap instead, and the cleared flag makes the next Step
 * report false, so Tick removes the value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// One generic number moving through one named Ease. Tweens are advanced
    /// from a single driver in real time, so pausing the game never strands one mid-move.
    /// </summary>
    internal sealed class KitValue
    {
        private readonly System.Action<float> _apply;
        private float _from, _start, _seconds;
        private KitEase _ease;
        private bool _active;

        /// <summary>The value as last applied.</summary>
        public float Value { get; private set; }
        /// <summary>Where the value is heading (its resting place when not moving).</summary>
        public float Target { get; private set; }
        public bool Moving => _active;

        /// <param name="apply">Pushes the current value onto whatever it drives - a scale, a blend, a colour channel.</param>
        public KitValue(float initial, System.Action<float> apply = null)
        {
            Value = Target = initial;
            _apply = apply;
            _apply?.Invoke(initial);
        }

        /// <summary>Head for <paramref name="target"/> over <paramref name="seconds"/>.</summary>
        /// <param name="seconds">0 (or less) snaps, as does reduced motion.</param>
        /// <param name="delay">Seconds to hold before moving at all.</param>
        public void To(float target, float seconds) => To(target, seconds, KitEase.Out);

        public void To(float target, float seconds, KitEase ease, float delay = 0f)
        {
            // Skips a call that changes nothing: the same target while already moving toward it
            // keeps the running timing, so calling To(1, 0.2) every frame does not keep restarting
            // the move.
            if (Mathf.Approximately(target, Target) && (_active || Mathf.Approximately(Value, target))) return;
            Target = target;
            // Snap clears _active; if the value is still listed, its next Step returns false and
            // Tick removes it.
            if (seconds <= 0f || KitTween.ReducedMotion) { Snap(target); return; }
            // Starting from the current Value rather than the old Target lets a mid-move retarget
            // continue from where the value visibly is.
            _from = Value;
            _start = Time.unscaledTime + Mathf.Max(0f, delay);
            _seconds = seconds;
            _ease = ease;
            // Only an inactive value is added, so a retarget during a move does not list it a
            // second time.
            if (!_active) { _active = true; KitTween.Add(this); }
        }

        /// <summary>Jump straight to <paramref name="value"/> and stop.</summary>
        public void Snap(float value) { Target = value; _active = false; Set(value); }

        /// <returns>True while still moving.</returns>
        internal bool Step(float now)
        {
            if (!_active) return false;
            // During the delay the value holds still but stays listed.
            if (now < _start) return true;
            // _seconds is above zero here because To snaps otherwise; with a start of 10.0, 0.25
            // seconds and now 10.1, t is 0.4.
            float t = (now - _start) / _seconds;
            // Ending on Target exactly means the ease's last sample cannot leave the value
            // slightly off.
            if (t >= 1f) { _active = false; Set(Target); return false; }
            // LerpUnclamped lets an ease that overshoots 0-1 carry the value past either end.
            Set(Mathf.LerpUnclamped(_from, Target, _ease.Eval(t)));
            return true;
        }

        private void Set(float v) { Value = v; _apply?.Invoke(v); }
    }

    internal static class KitTween
    {
        private static readonly List<KitValue> _moving = new List<KitValue>();
        private static GameObject _driver;

        /// <summary>When on, tweens snap rather than move.</summary>
        public static bool ReducedMotion => Plugin.Config != null && Plugin.Config.ReducedMotion;

        internal static void Add(KitValue v)
        {
            _moving.Add(v);
            // The driver is built once, on the first value that starts moving.
            if (_driver != null) return;
            _driver = new GameObject("KitTweenDriver");
            // Kept across scene loads so moves in progress keep being stepped.
            Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<KitTweenDriver>();
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Walking backwards lets RemoveAt drop a finished value without skipping the one after
            // it.
            for (int i = _moving.Count - 1; i >= 0; i--)
                if (!_moving[i].Step(now)) _moving.RemoveAt(i);
        }
    }

    internal class KitTweenDriver : MonoBehaviour
    {
        private void Update() => KitTween.Tick();
    }
}
