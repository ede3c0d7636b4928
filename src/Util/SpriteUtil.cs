/*
 * Converts a 2D Toolkit sprite definition's UV coordinates into the pixel rectangle they cover in
 * the atlas texture, and gives the pair of axes used under each flip mode when a sprite is dumped
 * and when it is composited back.
 */
using UnityEngine;

namespace Stitchwork.Util;

internal static class SpriteUtil
{
    /// <summary>The atlas pixels an entry occupies, rounded with a quarter
    /// pixel of tolerance on each edge.</summary>
    public static Rect GetSpriteRect(tk2dSpriteDefinition def, Texture tex)
    {
        return GetSpriteRect(def.uvs, tex);
    }

    /// <summary>
    /// Takes the bounding box of all UVs, seeded from uvs[0] so at least one is needed, and scales
    /// it to texture pixels.
    /// </summary>
    public static Rect GetSpriteRect(Vector2[] uvs, Texture tex)
    {
        float minX = uvs[0].x, maxX = uvs[0].x, minY = uvs[0].y, maxY = uvs[0].y;
        for (int i = 1; i < uvs.Length; i++)
        {
            var u = uvs[i];
            if (u.x < minX)
            {
                minX = u.x;
            }
            if (u.x > maxX)
            {
                maxX = u.x;
            }
            if (u.y < minY)
            {
                minY = u.y;
            }
            if (u.y > maxY)
            {
                maxY = u.y;
            }
        }

        // The quarter-pixel nudge absorbs float error: an edge at 9.8 or 10.2 pixels rounds to 10
        // on either side, while a single UV at 10.5 spans pixels 10 to 11.
        int x0 = Mathf.FloorToInt(minX * tex.width + 0.25f);
        int x1 = Mathf.CeilToInt(maxX * tex.width - 0.25f);
        int y0 = Mathf.FloorToInt(minY * tex.height + 0.25f);
        int y1 = Mathf.CeilToInt(maxY * tex.height - 0.25f);

        // Width and height are capped at the texture's size; the position is not clamped.
        int w = Mathf.Min(x1 - x0, tex.width);
        int h = Mathf.Min(y1 - y0, tex.height);

        return new Rect(x0, y0, w, h);
    }

    /// <summary>The up and right axes of a dumped sprite for each flip mode.</summary>
    public static (Vector2 up, Vector2 right) DumpBasisFor(tk2dSpriteDefinition.FlipMode flip)
    {
        // For the two named modes this pair is the negation of the one CompositeBasisFor returns;
        // every other mode gets the same pair from both methods.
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

    /// <summary>The up and right axes a sprite is composited back under for
    /// each flip mode.</summary>
    public static (Vector2 up, Vector2 right) CompositeBasisFor(tk2dSpriteDefinition.FlipMode flip)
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
