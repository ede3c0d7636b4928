/*
 * The interface's shared look and state: the colour palette every window draws with, the UI scale
 * that sizes them, the identity colours of the dev hub's tabs, and whether a text field has the
 * keyboard or Stitchwork is holding the game's input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stitchwork.GUI;

internal static class GUIHelper
{
    private static Color Hex(uint rgb, float a = 1f) =>
        new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);

    // Text, from strongest to faintest.
    public static readonly Color ColText = Hex(0xECE7DE);
    public static readonly Color ColMuted = Hex(0xB5AEA3);
    public static readonly Color ColFaint = Hex(0x837C72);
    public static readonly Color ColKey = Hex(0xF2D68A);
    public static readonly Color ColKeyLine = Hex(0xF2D68A, 0.45f);

    // Surfaces, from the window's ground up.
    public static readonly Color ColSurface = Hex(0x1C1A18, 0.96f);
    public static readonly Color ColSurface1 = Hex(0x26231F);
    public static readonly Color ColSurface2 = Hex(0x312D28);
    public static readonly Color ColBorder = Hex(0x433E37);
    public static readonly Color ColBorderHi = Hex(0x6A6258);
    public static readonly Color ColBezel = Hex(0x0E0D0C);
    public static readonly Color ColDeck = Hex(0x151412);
    public static readonly Color ColPop1 = Hex(0x2C2823);
    public static readonly Color ColTape = Hex(0xD9C9A3);
    public static readonly Color ColBone = Hex(0xE4DCCB);
    public static readonly Color ColBackdropWhite = Hex(0xF4F1EA);
    public static readonly Color ColPressedFill = Hex(0x3B362F);
    public static readonly Color ColOffTrack = Hex(0x3A3530);
    public static readonly Color ColCapTop = Hex(0x4A443C);
    public static readonly Color ColCapBottom = Hex(0x2A2622);
    public static readonly Color ColCapDrop = Hex(0x000000, 0.5f);

    // Meaning.
    public static readonly Color ColAccent = Hex(0xE0A458);
    public static readonly Color ColAccentText = Hex(0xF3C98B);
    public static readonly Color ColAccentFill = Hex(0xE0A458, 0.22f);
    public static readonly Color ColConfirm = Hex(0x6FB37A);
    public static readonly Color ColConfirmText = Hex(0x9BD7A4);
    public static readonly Color ColConfirmFill = Hex(0x6FB37A, 0.22f);
    public static readonly Color ColConfirmTrack = Hex(0x3F6E47);
    public static readonly Color ColWarn = Hex(0xE6C14F);
    public static readonly Color ColDanger = Hex(0xC8574D);
    public static readonly Color ColDangerText = Hex(0xF08C80);
    public static readonly Color ColDangerFill = Hex(0xC8574D, 0.22f);
    public static readonly Color ColConflict = Hex(0xD9774A);
    public static readonly Color ColPackBlue = Hex(0x7FA7D9);
    public static readonly Color ColLampCore = Hex(0xFFF6E0);
    public static readonly Color ColLampSlot = Hex(0x0B0A09);

    // Marks drawn over the game world.
    public static readonly Color ColWorldText = Hex(0xFFFFFF);
    public static readonly Color ColWorldFill = Hex(0x000000, 0.55f);
    public static readonly Color ColPivot = Hex(0xFF4FA3);
    public static readonly Color ColUvBox = Hex(0x4FD1FF);
    public static readonly Color ColPickMesh = Hex(0x7CFF6B, 0.6f);

    /// <summary>The dev hub's tabs, in tab order: the ink (lamp and marks), the plate and the seam of each.</summary>
    public static readonly (Color ink, Color plate, Color seam)[] TabIdentity =
    {
        (Hex(0xE0A458), Hex(0x3A2A18), Hex(0x7A5530)),
        (Hex(0x7FA7D9), Hex(0x1C2838), Hex(0x3E5878)),
        (Hex(0x6FB37A), Hex(0x1D3022), Hex(0x3F6E47)),
        (Hex(0xC98BD9), Hex(0x2E1E34), Hex(0x6A4878)),
        (Hex(0xE6C14F), Hex(0x363018), Hex(0x7A6A2E)),
        (Hex(0x5CC7C0), Hex(0x17312F), Hex(0x2F6E69)),
        (Hex(0xF08C80), Hex(0x3A1F1C), Hex(0x7A423B)),
        (Hex(0xB5AEA3), Hex(0x2A2724), Hex(0x5E5750)),
    };

    private const float ReferenceHeight = 1080f, MinScale = 0.75f, MaxScale = 2f;

    /// <summary>The UI scale: the screen's height against 1080 lines, kept within 0.75 to 2.</summary>
    public static float Scale => Mathf.Clamp(Screen.height / ReferenceHeight, MinScale, MaxScale);

    /// <summary>The screen is so small that the scale stops at its least.</summary>
    public static bool AtMinScale => Screen.height / ReferenceHeight <= MinScale;

    /// <summary>A length in unscaled units, in whole pixels at the current scale.</summary>
    public static int Scaled(float v) => Mathf.RoundToInt(v * Scale);

    /// <summary>A focused text field of any kind has the keyboard.</summary>
    public static bool IsTextFieldFocused
    {
        get
        {
            var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (go == null) return false;
            var input = go.GetComponent<InputField>();
            return input != null && input.isFocused;
        }
    }

    /// <summary>Set while Stitchwork holds the game's input.</summary>
    public static bool GameInputBlocked { get; set; }

    /// <summary>The game's input handler is there to hold.</summary>
    public static bool InputBlockingAvailable => InputHandler.UnsafeInstance != null;

    public static string ActiveSceneName => SceneManager.GetActiveScene().name;
}
