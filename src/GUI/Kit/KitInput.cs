using UnityEngine;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// The closed set of inputs a help line may show, as data rather than a
/// string the caller must spell.
/// </summary>
public readonly struct KitInput
{
    public readonly KitInputKind Kind;
    public readonly string Name;
    public readonly KeyCode Code;

    /// <summary>
    /// Unset fields default to a null Name and KeyCode.None.
    /// </summary>
    private KitInput(KitInputKind kind, string name = null, KeyCode code = KeyCode.None)
    { Kind = kind; Name = name; Code = code; }

    /// <summary>
    /// A rebindable key, named by its binding name
    /// <paramref name="name"/>.
    /// </summary>
    public static KitInput Key(string name)
        => new(KitInputKind.Key, name);

    /// <summary>
    /// A fixed key, named from the <see cref="KitKeys"/> table.
    /// </summary>
    public static KitInput Key(KeyCode code)
        => new(KitInputKind.Key, KitKeys.Name(code), code);

    // Pointer and gesture inputs carry no key code.
    public static readonly KitInput Click       = new(KitInputKind.Click);
    /// <summary>
    /// These pointer inputs have a null Name.
    /// </summary>
    public static readonly KitInput DoubleClick = new(KitInputKind.DoubleClick);
    public static readonly KitInput Drag        = new(KitInputKind.Drag);
    public static readonly KitInput RightClick  = new(KitInputKind.RightClick);
    public static readonly KitInput Wheel       = new(KitInputKind.Wheel);
    public static readonly KitInput Plus        = new(KitInputKind.Plus);
}

/// <summary>
/// One verb and the caps that answer it — a hint carries caps as data so the
/// legend and the tooltip render without parsing a string.
/// </summary>
public readonly struct KitHint
{
    public readonly KitInput[] Keys;
    public readonly string Verb;

    /// <summary>
    /// A bare verb gives an empty Keys array. Keys is null only when null is passed explicitly, and
    /// KitLegend.Caps accepts that.
    /// </summary>
    public KitHint(string verb, params KitInput[] keys) { Verb = verb; Keys = keys; }
}
