using System.Collections.Generic;

namespace Stitchwork.Util
{
    /// <summary>
    /// The units of Stitchwork (a feature and the patches it rests on, named by each unit's Unit
    /// constant) that are switched off for this session, so their features stand aside.
    /// </summary>
    internal static class PatchGuard
    {
        private static readonly HashSet<string> _off = new HashSet<string>();

        internal static bool IsOff(string unit) => _off.Contains(unit);

        /// <summary>Switches a unit off for the session and says why in the log.</summary>
        internal static void TurnOff(string unit, string why)
        {
            if (_off.Add(unit)) Plugin.Logger.LogWarning($"[PatchGuard] {unit} is off for this session: {why}");
        }
    }
}
