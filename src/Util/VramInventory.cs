/*
 * Reports the texture memory held by the mod's loaders, once after each pack apply and as a
 * rate-limited verbose line per room. It warns once per session when that memory passes a
 * configured percentage of the graphics card's memory. Both entry points trim the sprite sheet
 * cache first, so the figures reflect the trimmed cache.
 */
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// Stitchwork's own texture memory: logged after a pack apply and, when verbose, at rooms,
    /// with a one-time warning when it passes a share of the graphics card's memory.
    /// </summary>
    internal static class VramInventory
    {
        // The per-room line is verbose-only and written at most once a minute.
        const float RoomEverySec = 60f;
        /// <summary>
        /// Starts at zero, so the first verbose room line is written at once.
        /// </summary>
        static float _nextRoom;

        /// <summary>The card warning is given once per session.</summary>
        static bool _cardWarned;

        /// <summary>After a pack apply: trims the sheet cache, logs the texture memory and checks it against the card.</summary>
        internal static void AfterApply()
        {
            SpriteLoader.TrimSheetCache();
            Plugin.Logger.LogInfo(Line("after the apply"));
            CheckCard();
        }

        /// <summary>At a room: trims the sheet cache and checks the card; a verbose line at most once a minute.</summary>
        internal static void AtRoom(string scene)
        {
            SpriteLoader.TrimSheetCache();
            // The card is checked on every room, but the check returns early once the warning has
            // been given.
            CheckCard();
            if (!Log.VerboseEnabled || Time.realtimeSinceStartup < _nextRoom) return;

            _nextRoom = Time.realtimeSinceStartup + RoomEverySec;
            Log.Verbose(Line("in '" + scene + "'"));
        }

        /// <summary>
        /// Warns once per session when Stitchwork's texture megabytes pass the configured
        /// percentage of the card's memory.
        /// </summary>
        private static void CheckCard()
        {
            int percent = Plugin.Config.VramWarnPercent;
            long card = SystemInfo.graphicsMemorySize;
            // A percent of zero or less turns the check off, and so does a card size that isn't
            // positive.
            if (_cardWarned || percent <= 0 || card <= 0) return;

            // The total is shifted to megabytes, the unit of SystemInfo.graphicsMemorySize.
            // Example: with an 8192 MB card at 80%, the limit is 6553.6 MB, so 6554 MB warns and
            // 6553 MB does not.
            long bytes = (SpriteLoader.AtlasVramBytes + T2DLoader.OriginalTextureVramBytes) >> 20;
            if (bytes * 100 <= card * percent) return;

            _cardWarned = true;
            // The report line is appended without its "[VRAM] now: " prefix.
            Plugin.Logger.LogWarning(
                $"[VRAM] Stitchwork holds {bytes} MB of textures for the active packs, and the graphics " +
                $"card has {card} MB. Long frames are probable when the card's memory is full: use fewer packs at one time. " +
                Line("now").Substring("[VRAM] now: ".Length));
        }

        /// <summary>The one-line report of the loaders' texture memory.</summary>
        private static string Line(string when) =>
            "[VRAM] " + when + ": " + SpriteLoader.VramReport() + "; " +
            T2DLoader.VramReport() + "; " + ObjectSkinBinding.VramReport();
    }
}
