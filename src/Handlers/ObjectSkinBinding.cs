/*
 * Gives tk2d sprites under a root object a replacement sheet or a colour shift, per material slot,
 * without touching the shared collection materials. Swap and ShiftColour walk the sprites and
 * every collection each one draws through, including its animator's library, and record each
 * slot's binding with its owner and root. Sync then puts the matching variant's material copy on
 * the renderer, and a Harmony postfix on tk2d's UpdateMaterial runs Sync again each time tk2d
 * resets that material. Variants are interned in `_variants` and counted by `Users`, and a colour
 * variant holds a claim on the sheet variant it is shifted from. The last release frees a variant:
 * sheet textures are destroyed, colour textures go to a timed pool. Destroyed roots and sprites
 * are let go through ForgetRoot and SweepDestroyed, and AfterSpriteReload recomposes every
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Stitchwork.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers;

// Swaps the atlas a tk2d sprite draws with for a sheet, or shifts its colour, per object and per
// material. The shared collection material is never written: the sprite's renderer gets a copy of
// it that shows the variant's texture, and an `UpdateMaterial` postfix puts that copy back each
// time tk2d resets the renderer's material.
//
// Variants are interned and reference counted. Sheet variants are keyed by collection, material
// and sheet id, colour variants by the sheet variant or live atlas they are shifted from and the
// rounded hue, saturation and value, so every sprite that asks for the same thing shares one
// texture and one material copy for each source material.
internal static class ObjectSkinBinding
{
    /// <summary>
    /// Set by ApplyPatches: true when UpdateMaterial was patched on at least one of the tk2d sprite
    /// types.
    /// </summary>
    internal static bool Patched;

    private const string LogTag = "[ObjectSkins]";

    // Saturation and value factors outside this range are clamped.
    private const float MaxFactor = 4f;

    // Render textures that stop being used are kept this long before they are destroyed, so a
    // colour shift that changes every frame does not allocate a texture every frame.
    private const float PoolSeconds = 3f;

    // A colour shift that changes every frame draws its variant's texture once a frame, and nine
    // full texture draws in one frame is what this is there to warn about.
    private const int DrawWarnCount = 9;

    /// <summary>
    /// DrawShift's blit count for the frame in `_drawFrame`; the first draw with a new frame number
    /// starts the count again.
    /// </summary>
    private static int _drawFrame;
    private static int _draws;

    // True for the material copies this class hands to renderers.
    internal static bool IsVariantMaterial(Material m)
        => m != null && _sourceOf.ContainsKey(m);

    // One sheet texture per sheet and sprite collection material, built once and shared by every
    // sprite that uses that collection.
    private static Variant SheetVariant(tk2dSpriteCollectionData coll, int m, string sheetId, Texture2D sheet)
    {
        // Newlines join the collection's asset key, the material index and the sheet id, so one
        // sheet on material 0 and on material 1 of a collection gives two variants. Colour
        // variants shifted from this one use this key as their prefix.
        string key = SpriteLoader.AssetKeyOf(coll) + "\n" + m + "\n" + sheetId;
        // A variant that is found is returned without a claim; Swap adds one only when it binds it
        // to a slot.
        if (_variants.TryGetValue(key, out Variant sheetVariant))
        {
            // The collection may have been destroyed and loaded again since.
            if (sheetVariant.Collection == null) sheetVariant.Collection = coll;
            return sheetVariant;
        }

        // The uploaded sheet is copied into a render texture of the sheet's own size. That copy
        // becomes both `Sheet` and `Rt` until Compose decides whether a layout texture is needed.
        RenderTexture rt = NewRt(sheet.width, sheet.height, coll.name + " " + MaterialName(coll, m) + " sheet");
        // Blit leaves RenderTexture.active changed, so the previous target is saved here and put
        // back afterwards.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(sheet, rt);
        RenderTexture.active = prev;
        // A new variant starts with zero users; Swap frees it at the end of the call if no slot
        // took it.
        sheetVariant = new Variant { Key = key, SheetId = sheetId, Collection = coll, MatIndex = m, Sheet = rt, Rt = rt };
        _variants[key] = sheetVariant;
        Compose(sheetVariant);
        return sheetVariant;
    }

    private static RenderTexture NewRt(int w, int h, string name)
    {
        // ARGB32 with no depth buffer, and linear read and write, so blits copy the colour values
        // without sRGB conversion. DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from
        // destroying it; this class releases and destroys its textures itself.
        var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
        {
            name = name, hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        // Create allocates the GPU texture now rather than on first use.
        rt.Create();
        return rt;
    }

    // The variant's texture shows the sheet over whatever the collection's current material
    // holds. A sheet whose size is the atlas's is used as is. One that does not fit is
    // composed into the atlas layout, because every sprite of a collection shares one
    // atlas and one material.
    //
    // Called when the variant is built and again after every sprite reload.
    private static void Compose(Variant v)
    {
        tk2dSpriteCollectionData coll = v.Collection;
        Material mat = null;
        if (coll != null && coll.materials != null && v.MatIndex < coll.materials.Length)
            mat = coll.materials[v.MatIndex];
        // The live atlas comes from the collection's current material, which can differ from the
        // vanilla atlas that SpriteLoader reports for the same slot.
        Texture atlas = mat != null ? mat.mainTexture : null;
        Texture vanilla = coll != null ? SpriteLoader.VanillaAtlas(coll, v.MatIndex) : null;
        // A layout is needed only when both textures exist and their sizes differ. For example, a
        // vanilla 1024x1024 atlas with a live 2048x2048 atlas needs one, while a missing texture
        // on either side uses the sheet as it is.
        bool needsLayout = atlas != null && vanilla != null
                           && (atlas.width != vanilla.width || atlas.height != vanilla.height);

        RenderTexture target = v.Sheet;
        if (needsLayout)
        {
            // The current `Rt` is reused when it is already a separate layout texture of the
            // atlas's size; otherwise a new one is made and the old one is destroyed below.
            target = v.Rt != null && v.Rt != v.Sheet && v.Rt.width == atlas.width && v.Rt.height == atlas.height
                ? v.Rt
                : NewRt(atlas.width, atlas.height, v.Sheet.name + " (pack layout)");
            RenderTexture prev = RenderTexture.active;
            // The whole live atlas is copied first, so the parts outside the vanilla area keep
            // what the current material shows.
            Graphics.Blit(atlas, target);
            RenderTexture.active = target;
            GL.PushMatrix();
            // Pixel coordinates are set with the bottom edge at the target's height and the top
            // edge at 0, for the DrawTexture rect below.
            GL.LoadPixelMatrix(0, target.width, target.height, 0);
            // The sheet is drawn at the vanilla atlas's size. For a 1024x1024 vanilla atlas in a
            // 2048x2048 target, the rect is (0, 1024, 1024, 1024).
            Graphics.DrawTexture(new Rect(0, target.height - vanilla.height, vanilla.width, vanilla.height), v.Sheet);
            GL.PopMatrix();
            RenderTexture.active = prev;
        }

        // Only a layout texture that is no longer the target is destroyed; `Sheet` stays alive,
        // because it is the source every later Compose draws from.
        if (v.Rt != null && v.Rt != target && v.Rt != v.Sheet)
        {
            v.Rt.Release();
            Object.Destroy(v.Rt);
        }
        v.Rt = target;
        // Existing material copies are pointed at the new texture, so renderers already holding
        // them show it without another Sync.
        foreach (Material copy in v.Copies.Values)
        {
            if (copy != null) copy.mainTexture = target;
        }
    }

    // -- Colour shift ----------------------------------------------------

    internal static int Pooled => _pool.Count;

    /// <summary>
    /// Example: a shift of 30, -20 and 10 on a sheet variant gives the sheet's key followed by
    /// "\n\0hsv 30 -20 10". Without a sheet, the key starts from the collection's asset key and
    /// material index, so the same shift on two different sheets gives two variants.
    /// </summary>
    private static string ColourKey(tk2dSpriteCollectionData coll, int m, Variant sheet, int h, int s, int v)
        => (sheet != null ? sheet.Key : SpriteLoader.AssetKeyOf(coll) + "\n" + m) + "\n\0hsv " + h + " " + s + " " + v;

    // Shifted from the sheet variant when there is one and from the collection's live texture
    // otherwise. Null when there is nothing to draw from yet.
    private static Variant ColourVariant(tk2dSpriteCollectionData coll, int m, Variant sheet, Shift shift)
    {
        string key = ColourKey(coll, m, sheet, shift.H, shift.S, shift.V);
        // As with sheet variants, a variant that is found is returned without a claim; Sync takes
        // the one claim each Shift holds.
        if (_variants.TryGetValue(key, out Variant v))
        {
            if (v.Collection == null) v.Collection = coll;
            return v;
        }

        v = new Variant { Key = key, Collection = coll, MatIndex = m, Coloured = true,
                          Base = sheet, H = shift.H, S = shift.S, V = shift.V };
        // Draw fails only before it takes a texture, so a failed variant leaves nothing behind and
        // is not stored. Sync tries again on its next run.
        if (!Draw(v)) return null;
        // The colour variant holds one claim on its sheet variant, and Free gives it back, so the
        // sheet outlives every shift drawn from it.
        if (sheet != null) sheet.Users++;
        _variants[key] = v;
        return v;
    }

    /// <summary>
    /// Null for a missing collection, an index past the material array or an empty slot.
    /// </summary>
    private static Texture LiveTexture(tk2dSpriteCollectionData coll, int m)
    {
        if (coll == null || coll.materials == null || m >= coll.materials.Length) return null;
        Material mat = coll.materials[m];
        return mat != null ? mat.mainTexture : null;
    }

    private static bool Draw(Variant v)
    {
        // A colour variant draws from its sheet variant's `Rt`, which may be the composed layout,
        // and only otherwise from the atlas the collection's material holds right now.
        Texture source = v.Base != null ? v.Base.Rt : LiveTexture(v.Collection, v.MatIndex);
        if (TexUtil.ColourShiftMaterial == null || source == null) return false;
        // A material shared by the whole atlas can come back at a different size on a later
        // collection read, so the texture follows.
        if (v.Rt == null) v.Rt = TakeRt(source.width, source.height);
        else if (v.Rt.width != source.width || v.Rt.height != source.height)
        {
            // The existing texture is resized in place, so the material copies that point at it
            // keep working.
            v.Rt.Release();
            v.Rt.width = source.width;
            v.Rt.height = source.height;
            v.Rt.Create();
        }
        return DrawShift(source, v.Rt, v.H, v.S, v.V);
    }

    // One blit per texture. Draws are counted per frame and a warning is given once per caller
    // when a frame reaches `DrawWarnCount` of them.
    internal static bool DrawShift(Texture source, RenderTexture target, int h, int s, int v)
    {
        Material mat = TexUtil.ColourShiftMaterial;
        if (mat == null || source == null || target == null) return false;
        // Hue goes to the shader as a fraction of a turn, and saturation and value go as factors.
        // For example, 90, -50 and 20 give (0.25, 0.5, 1.2, 0).
        mat.SetVector(ShiftId, new Vector4(h / 360f, 1f + s / 100f, 1f + v / 100f, 0f));
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(source, target, mat);
        RenderTexture.active = prev;
        // Time.frameCount changing resets the count, so `_draws` only counts blits made in the
        // current frame.
        if (Time.frameCount != _drawFrame) { _drawFrame = Time.frameCount; _draws = 0; }
        // The test is for equality, so the warning can fire only as the ninth draw happens. Keys
        // in `_warned` are never removed, so each caller is warned at most once.
        if (++_draws == DrawWarnCount && _warned.Add("draws\n" + _caller))
            Plugin.Logger.LogWarning(
                $"{LogTag} {_caller}: {DrawWarnCount} colour shift textures were drawn in one frame. " +
                "A shift that changes in each frame costs one draw for each distinct value.");
        return true;
    }

    internal static void Rounded(float hue, float saturation, float value, out int h, out int s, out int v)
    {
        // Repeat wraps the hue into 0 up to 360, and the modulo turns a value that rounds up to
        // 360 into 0. For example, -30 gives 330 and 359.6 gives 0.
        h = Mathf.RoundToInt(Mathf.Repeat(hue, 360f)) % 360;
        // Saturation and value become integer percentages after clamping. For example, 0.25 gives
        // 25, 10 gives 400 and -2 gives -100; DrawShift then passes the factors 1.25, 5 and 0.
        s = Mathf.RoundToInt(Mathf.Clamp(saturation, -1f, MaxFactor) * 100f);
        v = Mathf.RoundToInt(Mathf.Clamp(value, -1f, MaxFactor) * 100f);
    }

    /// <summary>
    /// `_pool` and `_pooledAt` are parallel lists, and every add or remove has to touch both at the
    /// same index.
    /// </summary>
    internal static void PoolRt(RenderTexture rt)
    {
        if (rt == null) return;
        _pool.Add(rt);
        _pooledAt.Add(Time.unscaledTime);
    }

    // A texture that came out of the pool keeps its previous contents, the graphics path
    // overwrites it completely.
    internal static RenderTexture TakeRt(int w, int h)
    {
        // The first pooled texture of exactly the requested size is taken; a texture of any other
        // size is never resized for reuse.
        for (int i = 0; i < _pool.Count; i++)
        {
            RenderTexture rt = _pool[i];
            if (rt == null || rt.width != w || rt.height != h) continue;
            _pool.RemoveAt(i);
            _pooledAt.RemoveAt(i);
            // A taken texture gets clamp wrapping and bilinear filtering whatever it had before.
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.filterMode = FilterMode.Bilinear;
            return rt;
        }
        // A new texture is made when no pooled texture has the requested size.
        return NewRt(w, h, "object colour shift");
    }

    // Textures that stopped being used since the last call past their time are
    // destroyed, the rest wait for a colour shift that reuses them.
    internal static void TrimPool()
    {
        // The loop runs backwards so that RemoveAt does not shift the entries still to be visited.
        // Unscaled time keeps the delay independent of Time.timeScale: a texture pooled at 10.0 is
        // destroyed by the first call at 13.0 or later.
        for (int i = _pool.Count - 1; i >= 0; i--)
        {
            if (Time.unscaledTime - _pooledAt[i] < PoolSeconds) continue;
            RenderTexture rt = _pool[i];
            _pool.RemoveAt(i);
            _pooledAt.RemoveAt(i);
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
        }
    }

    // -- Bindings ---------------------------------------------------------

    // Drops one claim and frees the variant once none is left.
    private static void Release(Variant v)
    {
        // Users can go below one here for a variant that held no claim; any count of zero or less
        // frees it.
        if (--v.Users > 0) return;
        Free(v);
    }

    private static void Free(Variant v)
    {
        // Each copy is taken out of `_sourceOf` before it is destroyed, so IsVariantMaterial and
        // Sync stop treating it as one of this class's copies.
        foreach (Material m in v.Copies.Values)
        {
            if (m == null) continue;
            _sourceOf.Remove(m);
            Object.Destroy(m);
        }
        v.Copies.Clear();

        // A colour variant has no `Sheet`, only the shifted texture in `Rt`.
        if (v.Coloured)
        {
            // Colour textures go back to the pool for the next shift of the same size.
            PoolRt(v.Rt);
            v.Rt = null;
            _variants.Remove(v.Key);
            // Dropping the claim on the base can free the sheet variant in turn, when this was its
            // last user.
            if (v.Base != null) Release(v.Base);
            return;
        }

        // A sheet variant may own two textures: a layout texture in `Rt` and the uploaded sheet in
        // `Sheet`. Each one is destroyed once.
        if (v.Rt != null && v.Rt != v.Sheet)
        {
            v.Rt.Release();
            Object.Destroy(v.Rt);
        }
        if (v.Sheet != null) { v.Sheet.Release(); Object.Destroy(v.Sheet); }
        _variants.Remove(v.Key);
    }

    private static Material CopyFor(Material source, Variant v)
    {
        // A variant keeps one copy per source material. A copy that was destroyed compares equal
        // to null and is made again.
        if (v.Copies.TryGetValue(source, out Material copy) && copy != null) return copy;
        copy = new Material(source)
        {
            name = source.name + " (object skin)",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            mainTexture = v.Rt,
        };
        // The copy is recorded both on the variant and in `_sourceOf`, so Sync can map a
        // renderer's copy back to its source.
        v.Copies[source] = copy;
        _sourceOf[copy] = source;
        return copy;
    }

    internal static void ApplyPatches(Harmony harmony)
    {
        // The postfix is found by name on this class, although the method is private.
        var post = new HarmonyMethod(typeof(ObjectSkinBinding), nameof(AfterUpdateMaterial));
        int found = 0;
        foreach (string type in new[] { "tk2dSprite", "tk2dSlicedSprite", "tk2dTiledSprite", "tk2dClippedSprite" })
        {
            Type t = AccessTools.TypeByName(type);
            // DeclaredMethod finds only a method declared on that exact type, so each sprite type
            // that overrides UpdateMaterial is patched on its own, and a type without one is
            // skipped.
            MethodInfo m = t != null ? AccessTools.DeclaredMethod(t, "UpdateMaterial") : null;
            if (m == null) continue;
            harmony.Patch(m, postfix: post);
            found++;
        }
        // One patched type is enough to set `Patched`; the warning below reports when fewer than
        // all four were found.
        Patched = found > 0;
        if (found < 4)
            Plugin.Logger.LogWarning($"{LogTag} UpdateMaterial found on {found} of 4 tk2d sprite types.");
    }

    // Postfix, tk2d's UpdateMaterial resets the renderer's material, so a bound sprite gets its
    // variant's copy back right after.
    private static void AfterUpdateMaterial(tk2dBaseSprite __instance)
    {
        long t = PatchClock.Enter();
        // The Count test skips the lookup while no sprite is bound; unbound sprites are left
        // alone.
        if (_sprites.Count != 0 && _sprites.TryGetValue(__instance, out SpriteState s))
            Sync(s);
        PatchClock.Exit(4, t);
    }

    // Puts the variant's material copy on the renderer, or the collection material when the
    // sprite has no variant for the material its current sprite uses.
    private static void Sync(SpriteState s)
    {
        // A destroyed sprite or renderer, or a renderer with no material, leaves nothing to do.
        if (s.Sprite == null || s.Renderer == null) return;
        Material current = s.Renderer.sharedMaterial;
        if (current == null) return;
        // The renderer may already hold one of this class's copies; work from the material it
        // was made from.
        Material origin = _sourceOf.TryGetValue(current, out Material o) ? o : current;
        if (origin == null) return;
        Variant sheet = null;
        tk2dSpriteCollectionData coll = s.Sprite.Collection;
        // Only the binding for the sprite's current collection is used; bindings for the other
        // collections in its animation library take effect when the sprite switches to them.
        if (coll != null && s.ByCollection.TryGetValue(coll, out Binding b))
        {
            tk2dSpriteDefinition def = s.Sprite.CurrentSprite;
            // A sprite with no current definition gives -1, and an index outside the binding's
            // arrays is skipped, so the renderer goes back to the source material.
            int m = def?.materialId ?? -1;
            if (m >= 0 && m < b.Swaps.Length)
            {
                sheet = b.Swaps[m];
                Shift sh = b.Shifts[m];
                if (sh != null)
                {
                    // The colour variant is built the first time a Sync needs it and claimed once
                    // for the Shift; a failed build leaves the slot showing the sheet or the
                    // source material.
                    if (sh.Variant == null)
                    {
                        sh.Variant = ColourVariant(coll, m, sheet, sh);
                        if (sh.Variant != null) sh.Variant.Users++;
                    }
                    // A colour variant already contains the sheet it is shifted from, so it
                    // replaces the sheet here.
                    if (sh.Variant != null) sheet = sh.Variant;
                }
            }
        }

        // With no variant for this material, a renderer holding one of this class's copies is put
        // back on the source material.
        if (sheet == null)
        {
            if (origin != current) s.Renderer.sharedMaterial = origin;
            return;
        }

        // The copy is taken for the source material and not for the renderer's current copy, so a
        // switch between variants never copies a copy.
        Material copy = CopyFor(origin, sheet);
        // The copy follows the source material's properties, then takes the variant's texture.
        copy.CopyPropertiesFromMaterial(origin);
        copy.mainTexture = sheet.Rt;
        // sharedMaterial is assigned only when it changes.
        if (copy != current) s.Renderer.sharedMaterial = copy;
    }

    // -- Swap -------------------------------------------------------------

    // Binds a sheet to the named material, or to a collection's only material when no name is
    // given, on every tk2d sprite under the root. Returns the number of sprites that show it.
    internal static int Swap(string owner, GameObject root, bool recursive, string material, string sheetId, Texture2D sheet)
    {
        // `sprites` counts sprites with at least one bound slot, `bound` counts slots bound in
        // this call, and `misfits` counts slots whose sheet did not fit.
        int sprites = 0;
        int bound = 0;
        int misfits = 0;
        // `_made` is shared scratch state, so Swap must not run inside another Swap.
        _made.Clear();
        foreach (tk2dBaseSprite sprite in SpritesUnder(root, recursive))
        {
            if (sprite == null) continue;
            bool hit = false;
            CollectionsOf(sprite, _colls);
            foreach (tk2dSpriteCollectionData coll in _colls)
            {
                // Without a material name, only collections with exactly one material are used.
                // For example, a collection with two materials gives -1 and is skipped.
                int m = material == null ? (coll.materials.Length == 1 ? 0 : -1) : MaterialIndex(coll, material);
                if (m < 0) continue;
                // A slot that already shows this sheet for this owner counts as a hit without
                // being bound again; the root it was bound through is not compared.
                if (_sprites.TryGetValue(sprite, out SpriteState known) && known.ByCollection.TryGetValue(coll, out Binding had)
                    && had.Swaps[m] != null && had.Swaps[m].SheetId == sheetId && had.Owners[m] == owner)
                {
                    hit = true;
                    continue;
                }

                Texture vanilla = SpriteLoader.VanillaAtlas(coll, m);
                // A slot without a vanilla atlas, or one whose sheet SpriteLoader.SheetFits
                // rejects, is counted as a misfit and left as it is.
                if (vanilla == null || !SpriteLoader.SheetFits(sheet, vanilla))
                {
                    misfits++;
                    continue;
                }

                // One variant is shared by every sprite using this collection and material, so
                // `_made` holds it once however many sprites take it.
                Variant variant = SheetVariant(coll, m, sheetId, sheet);
                if (!_made.Contains(variant)) _made.Add(variant);
                SpriteState s = StateOf(sprite);
                Binding b = BindingOf(s, coll);
                Variant old = b.Swaps[m];
                // The new owner replaces the previous one on the slot after the conflict is
                // recorded.
                if (old != null && b.Owners[m] != owner)
                    ConflictTracker.Record("ObjectSkin", root.name + "/" + coll.name + "/" + MaterialName(coll, m),
                        owner, b.Owners[m], null, null, null);
                b.Owners[m] = owner;
                b.Roots[m] = root;
                hit = true;
                bound++;
                // Rebinding the same variant changes only the owner and root. Otherwise the new
                // variant is claimed first and the colour variant built on the old sheet is
                // dropped. Sync then moves the renderer to the new copy before Release can destroy
                // the old copies.
                if (old != variant)
                {
                    variant.Users++;
                    b.Swaps[m] = variant;
                    Variant shifted = Rebase(b, m);
                    Sync(s);
                    if (shifted != null) Release(shifted);
                    if (old != null) Release(old);
                }
            }
            if (hit) sprites++;
        }

        // Variants built in this call that no sprite took.
        foreach (Variant made in _made)
        {
            // A variant from this call that is left with no claim is freed.
            if (made.Users == 0) Free(made);
        }
        _made.Clear();

        // The host component is added at most once per root, and only when a slot was bound.
        if (bound > 0 && root.GetComponent<ObjectSkinHost>() == null)
            root.AddComponent<ObjectSkinHost>();
        // Warned once per owner, sheet id and sheet size.
        if (misfits > 0 && _warned.Add($"fit\n{owner}\n{sheetId}\n{sheet.width}x{sheet.height}"))
            Plugin.Logger.LogWarning(
                $"{LogTag} {owner}: the sheet '{sheetId}' ({sheet.width}x{sheet.height}) does not have " +
                $"the aspect ratio of the atlas of {misfits} sprite material(s) under '{root.name}'.");
        if (sprites == 0 && misfits == 0 && _warned.Add("none\n" + owner + "\n" + root.name + "\n" + material))
            Plugin.Logger.LogWarning(LogTag + " " + owner + ": no tk2d sprite under '" + root.name + "' uses the material '"
                                     + (material ?? "(the only material)") + "'. ObjectSkins.Materials lists the names.");
        if (bound > 0)
            Plugin.Logger.LogInfo(LogTag + " " + owner + ": sheet '" + sheetId + "' on '" + (material ?? "the only material") + "' of "
                                  + $"'{root.name}': {sprites} sprite(s); {Summary()}");
        // "ok" wins whenever any sprite was bound; "sheet-shape" is reported only when nothing
        // bound and something misfit.
        LastReason = sprites > 0 ? "ok" : misfits > 0 ? "sheet-shape" : "no-material";
        return sprites;
    }

    private static SpriteState StateOf(tk2dBaseSprite sprite)
    {
        if (_sprites.TryGetValue(sprite, out SpriteState s)) return s;
        // The renderer is read once, when the sprite is first bound, and cached for Sync.
        s = new SpriteState { Sprite = sprite, Renderer = sprite.GetComponent<Renderer>() };
        _sprites[sprite] = s;
        return s;
    }

    private static Binding BindingOf(SpriteState s, tk2dSpriteCollectionData coll)
    {
        if (s.ByCollection.TryGetValue(coll, out Binding b)) return b;
        // The arrays are sized to the collection's material count at first bind, and the slot
        // index m indexes all four of them.
        int n = coll.materials.Length;
        b = new Binding { Swaps = new Variant[n], Owners = new string[n], Roots = new GameObject[n], Shifts = new Shift[n] };
        s.ByCollection[coll] = b;
        return b;
    }

    // A colour variant is shifted from the swap under it, so it is unbound when that swap
    // changes and built again from the new one on the next sync. The old one is handed back for
    // the caller to release once Sync has moved the renderer off its copy.
    private static Variant Rebase(Binding b, int m)
    {
        Shift shift = b.Shifts[m];
        if (shift == null || shift.Variant == null) return null;
        Variant old = shift.Variant;
        shift.Variant = null;
        return old;
    }

    // Shifts the colour of the named material, or of every material, on every tk2d sprite under
    // the root. A shift of zero removes this owner's shifts. Returns the number of sprites that
    // use a matching material.
    internal static int ShiftColour(string owner, GameObject root, bool recursive, string material, float hue, float saturation, float value)
    {
        // Rounding first means keys and comparisons use integers. For example, a hue of 360 with
        // zero saturation and value rounds to all zeros and counts as off.
        Rounded(hue, saturation, value, out int h, out int s, out int v);
        bool off = h == 0 && s == 0 && v == 0;
        // Read by DrawShift for its per frame warning.
        _caller = owner;
        int sprites = 0;
        int added = 0;
        int removed = 0;
        // Slots are collected in a first pass and changed in a second, so `_inCall` knows how many
        // slots in this call hold each variant before any of them changes.
        _slots.Clear();
        _inCall.Clear();
        foreach (tk2dBaseSprite sprite in SpritesUnder(root, recursive))
        {
            if (sprite == null) continue;
            bool hit = false;
            CollectionsOf(sprite, _colls);
            _sprites.TryGetValue(sprite, out SpriteState known);
            foreach (tk2dSpriteCollectionData coll in _colls)
            {
                for (int m = 0; m < coll.materials.Length; m++)
                {
                    if (coll.materials[m] == null) continue;
                    if (material != null && !NameMatches(coll, m, material)) continue;
                    hit = true;
                    Shift shift = null;
                    // A sprite with no state yet has no shift on any slot.
                    if (known != null && known.ByCollection.TryGetValue(coll, out Binding had))
                        shift = had.Shifts[m];
                    // Nothing to remove, another owner's shift to leave alone, or this owner's
                    // shift already at these values.
                    bool unchanged = shift == null ? off
                        : off ? shift.Owner != owner
                        : shift.Owner == owner && shift.H == h && shift.S == s && shift.V == v;
                    // Slots that need no change are counted as hits but are not collected.
                    if (unchanged) continue;
                    _slots.Add(new Slot { Sprite = sprite, Coll = coll, M = m });
                    // Counts how many slots in this call point at each colour variant.
                    if (shift != null && shift.Variant != null)
                        _inCall[shift.Variant] = _inCall.TryGetValue(shift.Variant, out int n) ? n + 1 : 1;
                }
            }
            if (hit) sprites++;
        }

        foreach (Slot slot in _slots)
        {
            SpriteState state = StateOf(slot.Sprite);
            Binding b = BindingOf(state, slot.Coll);
            int m = slot.M;
            Shift shift = b.Shifts[m];
            // Off only reaches slots with a shift from this owner, so `shift` is not null here.
            // Sync runs before the release, so the renderer leaves the copy before it can be
            // destroyed.
            if (off)
            {
                b.Shifts[m] = null;
                Sync(state);
                if (shift.Variant != null) Release(shift.Variant);
                if (!HasAny(state)) _sprites.Remove(state.Sprite);
                removed++;
            }
            else if (shift == null)
            {
                // The new shift has no variant yet; Sync builds and claims it.
                b.Shifts[m] = new Shift { H = h, S = s, V = v, Owner = owner, Root = root };
                Sync(state);
                added++;
            }
            else
            {
                if (shift.Owner != owner)
                    ConflictTracker.Record("ObjectSkin", root.name + "/" + slot.Coll.name + "/" + MaterialName(slot.Coll, m) + " colour",
                        owner, shift.Owner, null, null, null);
                shift.Owner = owner;
                shift.Root = root;
                shift.H = h;
                shift.S = s;
                shift.V = v;
                Variant old = shift.Variant;
                // A shift whose variant was never built, for example because there was no source
                // texture yet, gets another try through Sync.
                if (old == null)
                {
                    Sync(state);
                }
                else if (old.H != h || old.S != s || old.V != v)
                {
                    string key = ColourKey(slot.Coll, m, old.Base, h, s, v);
                    _inCall.TryGetValue(old, out int here);
                    // Every user of the old variant moves with this call, so it is redrawn in place.
                    if (here == old.Users && !_variants.ContainsKey(key))
                    {
                        // In place: for example, three sprites share a variant with three users
                        // and all three are in this call, so it is rekeyed and redrawn once with
                        // no new texture. Later slots holding it then find the new values and
                        // skip. With a fourth user outside the call, or a variant already under
                        // the new key, each slot moves to its own lookup in the other branch.
                        _variants.Remove(old.Key);
                        old.Key = key;
                        old.H = h;
                        old.S = s;
                        old.V = v;
                        _variants[key] = old;
                        Draw(old);
                    }
                    else
                    {
                        // Release lowers Users by one, so lowering the call's count by one keeps
                        // the two in step for the test above.
                        _inCall[old] = here - 1;
                        shift.Variant = null;
                        Sync(state);
                        Release(old);
                    }
                }
            }
        }
        _slots.Clear();
        _inCall.Clear();

        // As in Swap, the host is added only when a shift was added.
        if (added > 0 && root.GetComponent<ObjectSkinHost>() == null)
            root.AddComponent<ObjectSkinHost>();
        if (sprites == 0 && _warned.Add("none-colour\n" + owner + "\n" + root.name + "\n" + material))
            Plugin.Logger.LogWarning(LogTag + " " + owner + ": no tk2d sprite under '" + root.name + "' uses the material '"
                                     + (material ?? "(any material)") + "'. ObjectSkins.Materials lists the names.");
        if (added > 0)
            Plugin.Logger.LogInfo($"{LogTag} {owner}: colour shift {h} {s} {v} on '" + (material ?? "every material") + "' of "
                                  + $"'{root.name}': {sprites} sprite(s); {Summary()}");
        else if (removed > 0)
            Plugin.Logger.LogInfo(LogTag + " " + owner + ": colour shift off '" + (material ?? "every material") + "' of '"
                                  + root.name + "'; " + Summary());
        // ShiftColour never reports "sheet-shape"; it does not check sheets.
        LastReason = sprites > 0 ? "ok" : "no-material";
        return sprites;
    }

    // The collections an animation library's frames play through, resolved once per library.
    private static readonly ConditionalWeakTable<tk2dSpriteAnimation, tk2dSpriteCollectionData[]> _libraryCollections = new();

    // -- Release ----------------------------------------------------------

    internal static int RemoveSwap(string owner, GameObject root, string material)
    {
        // Clear can remove states from `_sprites`, so the loop runs over a snapshot copied into
        // `_scratch`.
        int cleared = 0;
        _scratch.Clear();
        _scratch.AddRange(_sprites.Values);
        foreach (SpriteState s in _scratch)
        {
            if (Clear(s, owner, root, material, true, false)) cleared++;
        }
        _scratch.Clear();
        if (cleared > 0)
            Plugin.Logger.LogInfo(LogTag + " " + owner + ": removed '" + (material ?? "every material") + "' from '" + root.name + "': "
                                  + $"{cleared} sprite(s); {Summary()}");
        return cleared;
    }

    internal static int RemoveColour(string owner, GameObject root, string material)
    {
        int cleared = 0;
        _scratch.Clear();
        _scratch.AddRange(_sprites.Values);
        foreach (SpriteState s in _scratch)
        {
            if (Clear(s, owner, root, material, false, true)) cleared++;
        }
        _scratch.Clear();
        if (cleared > 0)
            Plugin.Logger.LogInfo(LogTag + " " + owner + ": colour shift off '" + (material ?? "every material") + "' of '" + root.name + "': "
                                  + $"{cleared} sprite(s); {Summary()}");
        return cleared;
    }

    internal static int RemoveAll(string owner)
    {
        int cleared = 0;
        _scratch.Clear();
        _scratch.AddRange(_sprites.Values);
        foreach (SpriteState s in _scratch)
        {
            // A null root and a null material make Clear match every root and every material slot
            // of this owner.
            if (Clear(s, owner, null, null, true, true)) cleared++;
        }
        _scratch.Clear();
        if (cleared > 0)
            Plugin.Logger.LogInfo($"{LogTag} {owner}: removed every swap and shift: {cleared} sprite(s); {Summary()}");
        return cleared;
    }

    // Clears this owner's swaps and/or shifts on one sprite, limited to a root and a material
    // when they are given. True when anything was cleared.
    private static bool Clear(SpriteState s, string owner, GameObject root, string material, bool swaps, bool shifts)
    {
        // `is null` tests the reference only. A destroyed root that is still referenced only
        // matches bindings made through that same object.
        bool anyRoot = root is null;
        bool cleared = false;
        foreach (KeyValuePair<tk2dSpriteCollectionData, Binding> pair in s.ByCollection)
        {
            tk2dSpriteCollectionData coll = pair.Key;
            Binding b = pair.Value;
            for (int m = 0; m < b.Swaps.Length; m++)
            {
                // A destroyed collection compares equal to null, so a material filter skips its
                // slots.
                if (material != null && (coll == null || !NameMatches(coll, m, material))) continue;

                if (swaps && b.Swaps[m] != null && b.Owners[m] == owner && (anyRoot || b.Roots[m] == root))
                {
                    Variant old = b.Swaps[m];
                    b.Swaps[m] = null;
                    b.Owners[m] = null;
                    b.Roots[m] = null;
                    // The colour variant built on the old sheet is unbound before Sync and released
                    // after it. The shift stays, so Sync rebuilds it from the live atlas, and the
                    // renderer leaves the old copy before Release.
                    Variant shifted = Rebase(b, m);
                    Sync(s);
                    if (shifted != null) Release(shifted);
                    Release(old);
                    cleared = true;
                }

                if (shifts && b.Shifts[m] != null && b.Shifts[m].Owner == owner && (anyRoot || b.Shifts[m].Root == root))
                {
                    Shift shift = b.Shifts[m];
                    b.Shifts[m] = null;
                    Sync(s);
                    if (shift.Variant != null) Release(shift.Variant);
                    cleared = true;
                }
            }
        }
        // A sprite left with no swap and no shift is dropped from `_sprites`, so
        // AfterUpdateMaterial stops looking it up.
        if (cleared && !HasAny(s)) _sprites.Remove(s.Sprite);
        return cleared;
    }

    // True when any swap or shift on the sprite was set through this root.
    private static bool Names(SpriteState s, GameObject root)
    {
        // Used by ForgetRoot to find sprites bound through that root.
        foreach (Binding b in s.ByCollection.Values)
        {
            for (int m = 0; m < b.Swaps.Length; m++)
            {
                if (b.Swaps[m] != null && b.Roots[m] == root) return true;
                if (b.Shifts[m] != null && b.Shifts[m].Root == root) return true;
            }
        }
        return false;
    }

    private static bool HasAny(SpriteState s)
    {
        // A state with an empty `ByCollection` has no bindings and gives false.
        foreach (Binding b in s.ByCollection.Values)
        {
            for (int m = 0; m < b.Swaps.Length; m++)
            {
                if (b.Swaps[m] != null || b.Shifts[m] != null) return true;
            }
        }
        return false;
    }

    private static void Forget(SpriteState s)
    {
        // Every claim the sprite holds is released without a Sync, so the renderer's material is
        // not touched.
        foreach (Binding b in s.ByCollection.Values)
        {
            for (int m = 0; m < b.Swaps.Length; m++)
            {
                Shift shift = b.Shifts[m];
                b.Shifts[m] = null;
                if (shift != null && shift.Variant != null) Release(shift.Variant);
                if (b.Swaps[m] != null)
                {
                    Release(b.Swaps[m]);
                    b.Swaps[m] = null;
                }
            }
        }
        // The state is removed from `_sprites` here, so callers iterate a snapshot and not
        // `_sprites` itself.
        s.ByCollection.Clear();
        _sprites.Remove(s.Sprite);
    }

    // A destroyed root lets go of the sprites still under it; sprites bound through it that have
    // moved elsewhere keep their bindings.
    internal static void ForgetRoot(GameObject root)
    {
        // IsChildOf is also true for the root's own transform, so sprites on the root itself count
        // as under it.
        Transform top = root.transform;
        int kept = 0;
        _scratch.Clear();
        foreach (SpriteState s in _sprites.Values)
        {
            // Sprites that are already destroyed are forgotten as well, whichever root they were
            // bound through.
            if (s.Sprite == null) _scratch.Add(s);
            else if (Names(s, root))
            {
                // Forget drops every binding on such a sprite, including bindings made through
                // other roots.
                if (s.Sprite.transform.IsChildOf(top)) _scratch.Add(s);
                else kept++;
            }
        }
        // The states are forgotten after the loop, because Forget removes entries from `_sprites`.
        foreach (SpriteState s in _scratch)
            Forget(s);
        int let = _scratch.Count;
        _scratch.Clear();
        if (let > 0 || kept > 0)
            Plugin.Logger.LogInfo($"{LogTag} '{root.name}' destroyed: {let} sprite(s) let go, {kept} kept (they left "
                                  + "the object); " + Summary());
    }

    /// <summary>
    /// Called on its own, this lets go of only those states whose sprite object is destroyed.
    /// </summary>
    internal static void SweepDestroyed()
    {
        _scratch.Clear();
        foreach (SpriteState s in _sprites.Values)
        {
            if (s.Sprite == null) _scratch.Add(s);
        }
        foreach (SpriteState s in _scratch)
            Forget(s);
        _scratch.Clear();
    }

    // Sheets are composed again first, so the colour variants shifted from them draw from the
    // new textures.
    internal static void AfterSpriteReload()
    {
        // Compose and Draw change textures and copies but do not add or remove keys, so
        // `_variants` can be iterated directly.
        foreach (Variant v in _variants.Values)
        {
            if (!v.Coloured) Compose(v);
        }
        // A colour variant that cannot be drawn keeps its previous texture.
        foreach (Variant v in _variants.Values)
        {
            if (v.Coloured) Draw(v);
        }
    }

    // Every `collection/material WxH` that a sprite under the root draws through.
    internal static string[] Materials(GameObject root, bool recursive)
    {
        // Each collection is listed once, even when several sprites under the root use it.
        var names = new List<string>();
        var seen = new HashSet<tk2dSpriteCollectionData>();
        foreach (tk2dBaseSprite sprite in SpritesUnder(root, recursive))
        {
            if (sprite == null) continue;
            CollectionsOf(sprite, _colls);
            foreach (tk2dSpriteCollectionData coll in _colls)
            {
                if (!seen.Add(coll)) continue;
                for (int m = 0; m < coll.materials.Length; m++)
                {
                    // Slots without a vanilla atlas are left out of the list.
                    Texture vanilla = SpriteLoader.VanillaAtlas(coll, m);
                    if (vanilla != null)
                        names.Add($"{coll.name}/{MaterialName(coll, m)} {vanilla.width}x{vanilla.height}");
                }
            }
        }
        return names.ToArray();
    }

    private static List<tk2dBaseSprite> SpritesUnder(GameObject root, bool recursive)
    {
        // Inactive objects are included in the recursive walk; otherwise only the root's own
        // components are used. The returned list is the shared `_walk`, so a caller must finish
        // with it before the next call.
        if (recursive) root.GetComponentsInChildren(true, _walk);
        else root.GetComponents(_walk);
        return _walk;
    }

    // A sprite is drawn through its own collection and through every collection its animator's
    // library plays.
    private static void CollectionsOf(tk2dBaseSprite sprite, List<tk2dSpriteCollectionData> into)
    {
        // The sprite's own collection comes first, followed by each collection from its animation
        // library that is not already listed, and collections without a material array are
        // skipped.
        into.Clear();
        tk2dSpriteCollectionData own = sprite.Collection;
        if (own != null && own.materials != null) into.Add(own);
        tk2dSpriteAnimator animator = sprite.GetComponent<tk2dSpriteAnimator>();
        if (animator == null) return;
        tk2dSpriteAnimation library = animator.Library;
        if (library == null) return;
        foreach (tk2dSpriteCollectionData coll in LibraryCollections(library))
        {
            if (coll != null && coll.materials != null && !into.Contains(coll)) into.Add(coll);
        }
    }

    private static tk2dSpriteCollectionData[] LibraryCollections(tk2dSpriteAnimation library)
    {
        // Results are cached in `_libraryCollections`, whose entries go away with the library.
        // Clips or frames changed after the first call are not seen.
        if (_libraryCollections.TryGetValue(library, out tk2dSpriteCollectionData[] cached)) return cached;
        var found = new List<tk2dSpriteCollectionData>();
        if (library.clips != null)
        {
            foreach (tk2dSpriteAnimationClip clip in library.clips)
            {
                if (clip == null || clip.frames == null) continue;
                foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                {
                    if (frame != null && frame.spriteCollection != null && !found.Contains(frame.spriteCollection))
                        found.Add(frame.spriteCollection);
                }
            }
        }
        // Collections appear in the order their first frame is found.
        tk2dSpriteCollectionData[] result = found.ToArray();
        _libraryCollections.Add(library, result);
        return result;
    }

    // The material's name up to its first space, or `material<index>` for an empty slot.
    private static string MaterialName(tk2dSpriteCollectionData coll, int m)
    {
        Material mat = coll.materials[m];
        if (mat == null) return "material" + m;
        // For example, a material named "atlas0 (Instance)" gives "atlas0".
        return mat.name.Split(' ', StringSplitOptions.None)[0];
    }

    // The index of the first material whose name matches, -1 when none does.
    private static int MaterialIndex(tk2dSpriteCollectionData coll, string name)
    {
        // With several matching slots, only the lowest index is returned, so Swap binds one
        // material per collection.
        for (int m = 0; m < coll.materials.Length; m++)
            if (NameMatches(coll, m, name)) return m;
        return -1;
    }

    // A name matches the material's name or the name of the vanilla texture in its slot, ignoring
    // letter case. A `collection/material` prefix must name the collection.
    private static bool NameMatches(tk2dSpriteCollectionData coll, int m, string name)
    {
        // With "coll/atlas0", the part before the first slash must equal the collection's name,
        // ignoring case; the rest is then matched like a bare name.
        int slash = name.IndexOf('/');
        if (slash >= 0)
        {
            if (!string.Equals(name.Substring(0, slash), coll.name, StringComparison.OrdinalIgnoreCase)) return false;
            name = name.Substring(slash + 1);
        }
        return string.Equals(MaterialName(coll, m), name, StringComparison.OrdinalIgnoreCase)
               || string.Equals(SpriteLoader.VanillaTextureName(coll, m), name, StringComparison.OrdinalIgnoreCase);
    }

    // -- Diagnostics ------------------------------------------------------

    internal static string VramReport()
        => "object skins " + Summary() + "; " + ObjectParticleColour.VramReport();

    private static string Summary()
    {
        long bytes = 0;
        foreach (Variant v in _variants.Values)
        {
            // Four bytes per pixel, as the textures are ARGB32; a sheet variant with a separate
            // layout texture counts both textures.
            if (v.Sheet != null) bytes += (long)v.Sheet.width * v.Sheet.height * 4;
            if (v.Rt != null && v.Rt != v.Sheet) bytes += (long)v.Rt.width * v.Rt.height * 4;
        }
        foreach (RenderTexture rt in _pool)
            if (rt != null) bytes += (long)rt.width * rt.height * 4;
        // The shift by 20 gives whole megabytes rounded down; for example, one 2048x2048 texture
        // counts as 16 MB.
        return $"{_variants.Count} variant(s), {bytes >> 20} MB, {_sprites.Count} sprite(s) bound";
    }

    internal static readonly bool SwapBuilt = true;
    internal static readonly bool ColourBuilt = true;

    // Why the last Swap or ShiftColour call bound what it did: "ok", "sheet-shape" or "no-material".
    internal static string LastReason = "ok";

    /// <summary>
    /// One shared texture, either a sheet or a colour shift, with its material copies.
    /// </summary>
    private sealed class Variant
    {
        public string Key;                          // collection asset key + material + sheet id, or the base key + hue, saturation and value for a colour variant
        public string SheetId;
        public tk2dSpriteCollectionData Collection;
        public int MatIndex;
        public RenderTexture Sheet;                 // the sheet as uploaded, sheet variants only
        public RenderTexture Rt;                    // what the material copies show
        public readonly Dictionary<Material, Material> Copies = new();
        /// <summary>
        /// Claims from Swap bindings, from Shifts whose Sync built or found this variant, and from
        /// colour variants shifted from this sheet.
        /// </summary>
        public int Users;

        /// <summary>
        /// Decides how Free and AfterSpriteReload treat the variant.
        /// </summary>
        public bool Coloured;
        public Variant Base;                        // the sheet variant a colour variant is shifted from, null for the live atlas
        public int H, S, V;
    }

    /// <summary>
    /// One owner's requested shift on one material slot, together with the colour variant currently
    /// drawn for it.
    /// </summary>
    private sealed class Shift
    {
        public int H, S, V;
        public string Owner;
        public GameObject Root;
        /// <summary>
        /// Null until Sync builds it, and again after Rebase or a change of values that drops it.
        /// </summary>
        public Variant Variant;
    }

    private sealed class Binding
    {
        public Variant[] Swaps;     // one per sprite collection material slot, null where unset
        /// <summary>
        /// Owners and Roots are parallel to Swaps, and set and cleared together with it.
        /// </summary>
        public string[] Owners;
        public GameObject[] Roots;
        public Shift[] Shifts;      // the colour shift applied to one material of this collection
    }

    private sealed class SpriteState
    {
        public tk2dBaseSprite Sprite;
        /// <summary>
        /// Cached when the state is made; Sync returns early once it is destroyed.
        /// </summary>
        public Renderer Renderer;
        public readonly Dictionary<tk2dSpriteCollectionData, Binding> ByCollection = new();
    }

    /// <summary>
    /// Keyed by `Variant.Key`; ShiftColour's in-place path moves an entry to a new key.
    /// </summary>
    private static readonly Dictionary<string, Variant> _variants = new();
    private static readonly Dictionary<Material, Material> _sourceOf = new();  // variant copy to the collection material it was made from
    private static readonly int ShiftId = Shader.PropertyToID("_Shift");

    // Released render textures and when they were released, kept so a colour shift that changes
    // in each frame does not allocate a texture every frame.
    private static readonly List<RenderTexture> _pool = new();
    /// <summary>
    /// The time when the texture at the same index in `_pool` was added, in unscaled seconds.
    /// </summary>
    private static readonly List<float> _pooledAt = new();

    private static string _caller = ""; // for the per frame draw count warning

    /// <summary>
    /// Only sprites with at least one swap or shift, apart from short gaps inside a call.
    /// </summary>
    private static readonly Dictionary<tk2dBaseSprite, SpriteState> _sprites = new();
    /// <summary>
    /// `_walk`, `_colls`, `_made` and `_scratch` are reused by every call, so none of these methods
    /// may run inside another that uses the same list.
    /// </summary>
    private static readonly List<tk2dBaseSprite> _walk = new();
    private static readonly List<tk2dSpriteCollectionData> _colls = new();
    private static readonly List<Variant> _made = new();
    private static readonly List<SpriteState> _scratch = new();
    /// <summary>
    /// Keys are never removed, so each warning is given at most once per run.
    /// </summary>
    private static readonly HashSet<string> _warned = new();
    // One material slot a ShiftColour call changes, collected before any is changed so every
    // variant's users in the call are known first.
    private struct Slot
    {
        /// <summary>
        /// The sprite, collection and material index of a slot that ShiftColour changes in its
        /// second pass.
        /// </summary>
        public tk2dBaseSprite Sprite;
        public tk2dSpriteCollectionData Coll;
        public int M;
    }

    /// <summary>
    /// Cleared at the start and end of each ShiftColour call.
    /// </summary>
    private static readonly List<Slot> _slots = new();
    /// <summary>
    /// A missing entry reads as zero in the in-place test.
    /// </summary>
    private static readonly Dictionary<Variant, int> _inCall = new(); // how many of a call's slots hold each variant
}
