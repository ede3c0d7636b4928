// Stand-in for the game's older TextMesh Pro text and font-asset classes and its InControl input
// library (host program, not rebuilt). Only the members that src/ calls; text setters store the
// text so that patches on them see and change it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMProOld
{
    public class FaceInfo { public string Name; public float PointSize, Scale, LineHeight, Ascender, Descender, Baseline, CapHeight, CenterLine, Underline, SuperscriptOffset, SubscriptOffset, SubSize, UnderlineThickness, TabWidth, Padding, AtlasWidth, AtlasHeight; public int CharacterCount; }
    public class TMP_Glyph
    {
        public int id; public float x, y, width, height, xOffset, yOffset, xAdvance, scale = 1f;
        public static TMP_Glyph Clone(TMP_Glyph source) => (TMP_Glyph)source.MemberwiseClone();
    }
    public class KerningPair { public int AscII_Left, AscII_Right; public float XadvanceOffset; }
    public class KerningTable { public List<KerningPair> kerningPairs = new List<KerningPair>(); }
    public class TMP_Asset : ScriptableObject { public int hashCode; public Material material; public int materialHashCode; }
    public class TMP_FontAsset : TMP_Asset
    {
        public enum FontAssetTypes { None, SDF, Bitmap }
        public FontAssetTypes fontAssetType;
        public Texture2D atlas;
        public FaceInfo fontInfo { get; set; } = new FaceInfo();
        public Dictionary<int, TMP_Glyph> characterDictionary { get; } = new Dictionary<int, TMP_Glyph>();
        public KerningTable kerningInfo { get; set; } = new KerningTable();
        public List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
        public void AddFaceInfo(FaceInfo faceInfo) => fontInfo = faceInfo;
        public void AddGlyphInfo(TMP_Glyph[] glyphInfo) { characterDictionary.Clear(); foreach (var g in glyphInfo) characterDictionary[g.id] = g; }
        public void AddKerningInfo(KerningTable table) => kerningInfo = table;
        public void ReadFontDefinition() { }
        public bool HasCharacter(int character) => characterDictionary.ContainsKey(character);
        public bool HasCharacter(char character) => characterDictionary.ContainsKey(character);
    }
    public class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings _instance;
        public static TMP_Settings instance => _instance ??= new TMP_Settings();
        private List<TMP_FontAsset> m_fallbackFontAssets = new List<TMP_FontAsset>();
        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string text) => this.text = text;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        /// <summary>
        /// TextMesh Pro measures the preferred width from the font's glyph metrics, but this stub
        /// takes half the font size for each character whatever the font, so ten characters at size
        /// 36 give 180.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
        public void ForceMeshUpdate() { }
        /// <summary>
        /// TextMesh Pro parses the rich-text tag, rejects tags it does not know and reports where
        /// the tag ends, but this stub accepts every tag and leaves endIndex at startIndex.
        /// </summary>
        protected bool ValidateHtmlTag(int[] chars, int startIndex, out int endIndex) { endIndex = startIndex; return true; }
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace InControl
{
    public enum Key
    {
        None, Shift, Alt, Command, Control, LeftShift, LeftAlt, LeftCommand, LeftControl, RightShift, RightAlt, RightCommand, RightControl,
        Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Backquote, Minus, Equals, Backspace, Tab, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Return, Comma, Period, Slash, Space,
        Insert, Delete, Home, End, PageUp, PageDown, LeftArrow, RightArrow, UpArrow, DownArrow,
        Pad0, Pad1, Pad2, Pad3, Pad4, Pad5, Pad6, Pad7, Pad8, Pad9, Numlock, PadDivide, PadMultiply, PadMinus, PadPlus, PadEnter, PadPeriod, PadEquals,
        Clear, CapsLock, ScrollLock, Pause, PrintScreen,
    }
    public enum Mouse { None, LeftButton, RightButton, MiddleButton, NegativeX, PositiveX, NegativeY, PositiveY, PositiveScrollWheel, NegativeScrollWheel, Button4, Button5, Button6, Button7, Button8, Button9 }
    public enum BindingSourceType { None, DeviceBindingSource, KeyBindingSource, MouseBindingSource, UnknownDeviceBindingSource }
    public abstract class BindingSource { public abstract string Name { get; } public abstract BindingSourceType BindingSourceType { get; } }
    public class KeyBindingSource : BindingSource
    {
        public KeyCombo Control { get; }
        public KeyBindingSource(params Key[] keys) { Control = new KeyCombo(keys); }
        public override string Name => Control.ToString();
        public override BindingSourceType BindingSourceType => BindingSourceType.KeyBindingSource;
    }
    public class MouseBindingSource : BindingSource
    {
        public Mouse Control { get; }
        public MouseBindingSource(Mouse m) { Control = m; }
        public override string Name => Control.ToString();
        public override BindingSourceType BindingSourceType => BindingSourceType.MouseBindingSource;
    }
    public struct KeyCombo
    {
        private readonly Key[] _keys;
        public KeyCombo(params Key[] keys) { _keys = keys ?? new Key[0]; }
        public int IncludeCount => _keys?.Length ?? 0;
        public Key GetInclude(int index) => _keys[index];
        public override string ToString() => string.Join(" + ", _keys ?? new Key[0]);
    }
    public class PlayerAction
    {
        public string Name { get; }
        public PlayerActionSet Owner { get; }
        public List<BindingSource> Bindings { get; } = new List<BindingSource>();
        public PlayerAction(string name, PlayerActionSet owner) { Name = name; Owner = owner; owner?.Actions.Add(this); }
        /// <summary>
        /// InControl works out these states from the bindings on each input update and offers them
        /// read-only, but here they are plain flags that keep whatever was last set.
        /// </summary>
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
        public bool WasReleased { get; set; }
        public void AddBinding(BindingSource b) => Bindings.Add(b);
        public void AddDefaultBinding(params Key[] keys) => Bindings.Add(new KeyBindingSource(keys));
        public void AddDefaultBinding(Mouse m) => Bindings.Add(new MouseBindingSource(m));
        public void ClearBindings() => Bindings.Clear();
    }
    public abstract class PlayerActionSet
    {
        public List<PlayerAction> Actions { get; } = new List<PlayerAction>();
        public bool Enabled { get; set; } = true;
        public PlayerAction CreatePlayerAction(string name) => new PlayerAction(name, this);
    }
    public static class InputManager { public static bool Enabled { get; set; } = true; }
}
