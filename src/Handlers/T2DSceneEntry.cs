using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// One texture that sprites in the loaded scenes draw from, as T2DLoader lists them for the
    /// T2D Textures browser.
    /// </summary>
    internal sealed class T2DSceneEntry
    {
        /// <summary>The texture's name as the engine gives it.</summary>
        public string RawName;
        /// <summary>The name without clone marks, safe for a folder: T2D/&lt;CleanName&gt;/.</summary>
        public string CleanName;
        public string DisplayName;
        /// <summary>The names of the sprites cut from it, sorted.</summary>
        public List<string> SpriteNames = new List<string>();
        public Texture NativeTexture;
        public int Width, Height;
        /// <summary>A sheet several sprites, or a sprite smaller than the texture, are cut from; else a standalone texture.</summary>
        public bool IsT2D;
        /// <summary>How many of its sprites have a loose replacement file.</summary>
        public int LoadedIndividualCount;
        /// <summary>A whole-sheet replacement, Spritesheets/T2D/&lt;CleanName&gt;.png, stands for it.</summary>
        public bool HasSpritesheetOverride;
    }
}
