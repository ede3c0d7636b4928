/*
 * The coverage widget of a clip row in the animation editor: how many of a clip's frames have a
 * replacement. Only its type is named by the built code so far (ClipRowRefs keeps one per row).
 */
namespace Stitchwork.GUI.Kit
{
    internal sealed class KitCoverage
    {
    }
}
