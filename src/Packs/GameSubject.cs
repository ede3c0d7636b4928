using System;
using Stitchwork.Util;

namespace Stitchwork.Packs;

// One value a subject can take: its key, the label a player reads, and optionally the PlayerData
// field it is stored in, the text sheet and key of its localized name, and a note.
internal readonly struct SubjectValue
{
    /// <summary>
    /// Any field left out of the constructor stays null.
    /// </summary>
    public readonly string Key;
    public readonly string Label;
    // The PlayerData field this value is stored in, if any.
    public readonly string Field;
    public readonly string TextSheet;
    public readonly string TextKey;
    public readonly string Note;

    public SubjectValue(string key, string label, string field = null, string textSheet = null, string textKey = null, string note = null)
    {
        Key = key;
        Label = label;
        Field = field;
        TextSheet = textSheet;
        TextKey = textKey;
        Note = note;
    }
}

// Something a rule reads a value of:
// 'when <Subject> <Predicate>(values...) then <Modifier>'.
// Read is how the running game answers the subject now; Values lists the values it can take.
internal sealed class GameSubject
{
    public string Id;
    public string Group;
    public string Label;
    public string Word;
    public string Hint;
    public string OnWord;
    public string OffWord;
    public string Search;
    public SubjectKind Kind;
    public SubjectClass Class;
    public Func<IRuleState, object> Read;
    /// <summary>
    /// Empty by default, so a subject without listed values needs no null check.
    /// </summary>
    public SubjectValue[] Values = Array.Empty<SubjectValue>();
    public bool SilksongOnly;
    /// <summary>
    /// No readers of this flag appear here, so its effect on Values cannot be stated from this
    /// code.
    /// </summary>
    public bool ValuesFromGame;
}
