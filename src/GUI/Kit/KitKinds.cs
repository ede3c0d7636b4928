/*
 * The kit's shared kinds: a control's size and look, a chip's tone, the input an action legend
 * shows, and the screen edge a panel docks to.
 */
namespace Stitchwork.GUI.Kit
{
    public enum KitSize { Small, Normal, Icon, IconSmall }

    public enum KitVariant
    {
        Default, Primary, Ghost, Quiet, Accent, AccentPressed, Danger, Confirm, Positive, Neutral, Heavy, Amber,
        World, WorldSmall, Edit, EditOwn, EditCreate, Selected, Pressed, On, Armed, SendBack, Undo,
    }

    public enum KitChipTone { Neutral, Ok, Warn, Accent, Pack }

    public enum KitInputKind { Click, DoubleClick, RightClick, Drag, Wheel, Key, Plus }

    /// <summary>None floats free; L and R are the side edges, BL and BR the bottom corners.</summary>
    public enum DockEdge { None, L, R, BL, BR }
}
