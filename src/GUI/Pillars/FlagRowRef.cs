using Stitchwork.GUI.Kit;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

/// <summary>One flag row: a name, the original value, and the live value editor — a switch
/// for booleans, a value box + Set otherwise, Revert, Drop, and an options container.</summary>
internal sealed class FlagRowRef : MonoBehaviour
{
    /// <summary>
    /// Plain fields filled by whoever builds the row; this component holds references only and no
    /// logic.
    /// </summary>
    public string Current;
    public Text Name;
    public Text Orig;
    public Text BoolLabel;
    public KitSwitch Switch;
    public InputField Field;
    public KitButton Set;
    public KitButton Revert;
    public KitButton Drop;
    public Transform Options;
}
