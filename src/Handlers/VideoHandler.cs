/*
 * Video replacement. For now only what the pack code in the build reads: the file extensions a
 * pack's Videos/ folder may hold.
 */
namespace Stitchwork.Handlers;

internal static class VideoHandler
{
    /// <summary>Lower case, with the dot, matched exactly.</summary>
    public static readonly string[] SupportedExtensions = { ".mp4", ".webm", ".mov", ".m4v" };
}
