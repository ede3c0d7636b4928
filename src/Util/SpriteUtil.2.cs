/*
 * Turns a sprite's UV coordinates into a pixel rectangle by taking their bounding box and scaling
 * it to the texture size, and maps each tk2d flip mode to a pair of basis vectors for dumping and
 * for compositing.
 */
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Extract a sprite's rect from its tk2dSpriteDefinition. Does not need the atlas.
/// </summary>
public static class SpriteUtil
{
    public static Rect GetSpriteRect(tk2dSpriteDefinition def, Texture tex)
        => GetSpriteRect(def.uvs, tex);

    public static Rect GetSpriteRect(Vector2[] uvs, Texture tex)
    {
        // Both bounds start from the first UV, so an empty uvs array throws here instead of
        // returning a rectangle.
        float minU = uvs[0].x, maxU = uvs[0].x, minV = uvs[0].y, maxV = uvs[0].y;
        for (int i = 1; i < uvs.Length; i++)
        {
            var uv = uvs[i];
            if (uv.x < minU) minU = uv.x;
            if (uv.x > maxU) maxU = uv.x;
            if (uv.y < minV) minV = uv.y;
            if (uv.y > maxV) maxV = uv.y;
        }

        // The quarter-pixel nudge snaps edges that fall just off a pixel boundary. For a 256-wide
        // texture, minU 0.5 gives floor(128.25) = 128 and maxU 0.75 gives ceil(191.75) = 192, so
        // the width is 64.
        int x0 = Mathf.FloorToInt(minU * tex.width + 0.25f);
        int x1 = Mathf.CeilToInt(maxU * tex.width - 0.25f);
        int y0 = Mathf.FloorToInt(minV * tex.height + 0.25f);
        int y1 = Mathf.CeilToInt(maxV * tex.height - 0.25f);

        // Only the size is capped at the texture's size; x0 and y0 are not clamped.
        int width  = Mathf.Min(x1 - x0, tex.width);
        int height = Mathf.Min(y1 - y0, tex.height);

        return new Rect(x0, y0, width, height);
    }

    public static (Vector2, Vector2) DumpBasisFor(tk2dSpriteDefinition.FlipMode flip)
    {
        switch (flip)
        {
            case tk2dSpriteDefinition.FlipMode.Tk2d:
                return (Vector2.up, Vector2.left);
            case tk2dSpriteDefinition.FlipMode.TPackerCW:
                return (Vector2.down, Vector2.right);
            default:
                return (Vector2.right, Vector2.up);
        }
    }

    /// <summary>
    /// For Tk2d and TPackerCW each vector here is the negation of the one DumpBasisFor returns; for
    /// any other mode both methods return the identity basis.
    /// </summary>
    public static (Vector2, Vector2) CompositeBasisFor(tk2dSpriteDefinition.FlipMode flip)
    {
        switch (flip)
        {
            case tk2dSpriteDefinition.FlipMode.Tk2d:
                return (Vector2.down, Vector2.right);
            case tk2dSpriteDefinition.FlipMode.TPackerCW:
                return (Vector2.up, Vector2.left);
            default:
                return (Vector2.right, Vector2.up);
        }
    }
}
