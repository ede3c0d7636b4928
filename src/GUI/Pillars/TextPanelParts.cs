/*
 * Holds the widgets of one flag row, plus two panel drivers that refresh text panels on
 * unscaled-time timers while content is shown. The editor driver also ticks its pickers and keys
 * every frame and closes the pack list and color picker when disabled.
 */
using System;
using BepInEx;
using GlobalEnums;
using Newtonsoft.Json.Linq;
using Stitchwork.GUI.Kit;
using UnityEngine;
using UnityEngine.UI;
using UObject = UnityEngine.Object;

namespace Stitchwork.GUI.Pillars
{
    internal sealed class FlagRowRef : MonoBehaviour
    {
        public string Current;
        public Text Name, Orig, BoolLabel;
        public KitSwitch Switch;
        public InputField Field;
        public KitButton Set, Revert, Drop;
        public Transform Options;
    }

    internal sealed class TextRecentDriver : KitPanelDriver
    {
        private float _next;
        /// <summary>
        /// A zero deadline makes the first visible frame after enabling refresh at once.
        /// </summary>
        private void OnEnable() => _next = 0f;
        private void Update()
        {
            if (ContentHidden) return;
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps refreshing every 0.25 seconds even when the time scale is zero.
            _next = Time.unscaledTime + 0.25f;
            TextPanels.RefreshRecent();
        }
    }

    internal sealed class TextEditorDriver : KitPanelDriver
    {
        private float _next;
        private void OnEnable() => _next = 0f;
        private void OnDisable()
        {
            TextPanels.ClosePackList();
            TextPanels.CloseColorPicker();
        }
        private void Update()
        {
            if (ContentHidden) return;
            // These ticks come before the timer check, so they run every visible frame.
            TextPanels.TickPackList();
            TextPanels.TickColorPicker();
            TextPanels.TickSaveKey();
            TextPanels.TickTagKey();
            TextPanels.TickFormatKey();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            TextPanels.RefreshEditor();
        }
    }
}
