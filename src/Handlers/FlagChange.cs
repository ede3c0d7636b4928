/*
 * What DialogueFlagTracker records about one save flag: its kind, its value before the first
 * change seen and now, when it last changed, and whether that was near dialogue.
 */
namespace Stitchwork.Handlers
{
    public enum FlagKind { Bool, Int, String, Enum }

    public struct FlagChange
    {
        public string Name;
        public FlagKind Kind;
        public object Original;
        public object Current;
        public float LastChange;
        public bool NearDialogue;
        public bool Story;
    }
}
