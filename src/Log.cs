/*
 * The plug-in's own log helpers over Plugin.Logger: detail lines that only show with the
 * Logging/VerboseLogging setting on, and warnings.
 */
namespace Stitchwork;

internal static class Log
{
    /// <summary>The VerboseLogging setting; false before the config exists.</summary>
    internal static bool VerboseEnabled => Plugin.Config != null && Plugin.Config.VerboseLogging;

    internal static void Verbose(string message)
    {
        if (VerboseEnabled) Plugin.Logger.LogInfo(message);
    }

    internal static void Warn(string message) => Plugin.Logger.LogWarning(message);
}
