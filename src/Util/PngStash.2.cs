using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Stitchwork.Util;

/// <summary>
/// Holds decoded PNG sheets until they are taken.
///
/// A decoded PNG costs 4 bytes a pixel, so the pool is bounded by bytes rather than by files. A small sheet decodes on the main
/// thread; a larger one goes out as a UnityWebRequestTexture request, so the engine decodes it off the main thread. Both paths apply
/// the same edge correction, so a held texture matches what a blocking read of the same path produces.
/// </summary>
internal sealed class PngStash {

    /// <summary>Requests out at once.</summary>
    internal const int MaxInFlight = 4;

    /// <summary>A sheet at or under this many pixels decodes on the main thread instead of being requested.</summary>
    internal const long MainThreadMaxPixels = 1024L * 1024L;

    /// <summary>Bytes of the decoded textures held.</summary>
    internal long Bytes { get; private set; }

    /// <summary>Bytes reserved for requests still out, so the cap counts them before they finish.</summary>
    internal long InFlightBytes { get; private set; }

    /// <summary>Requests that finished without a texture.</summary>
    internal int Failed { get; private set; }

    internal string FirstError { get; private set; }

    private readonly Dictionary<string, Texture2D> _held = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);

    // Dimensions read from the PNG headers, cached so a repeated request reads no header again.
    private readonly Dictionary<string, Vector2Int> _sizes = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Pending
    {
        internal UnityWebRequest Req;
        internal UnityWebRequestAsyncOperation Op;
        internal long Bytes;
    }

    /// <summary>Decode a path now and hold it, so a later Take or Load of it is free.</summary>
    internal void Decode(string path, bool readable = false)
    {
        var key = Key(path, readable);
        // A key already held is not decoded a second time, and Bytes is not counted twice.
        if (_held.ContainsKey(key)) return;
        var tex = DecodeNow(path, readable);
        // A failed decode is not held and leaves Bytes unchanged.
        if (tex == null) return;
        _held[key] = tex;
        Bytes += Size(tex);
    }

    internal enum Ask
    {
        /// <summary>A request went out; Poll collects it.</summary>
        Sent,
        /// <summary>Decoded here, on the main thread, because it is small enough.</summary>
        Decoded,
        /// <summary>Already decoded and held.</summary>
        Held,
        /// <summary>A request for this path is still out.</summary>
        Pending,
        /// <summary>No room under the cap, or too many requests out.</summary>
        Full,
        /// <summary>Not a readable image, so no request was sent.</summary>
        Bad,
    }

    /// <summary>
    /// Ask for a path to be decoded and held. Poll collects a request that went out; Take hands the texture over.
    ///
    /// A sheet whose decoded bytes would push the pool past the cap is declined with no request at all, unless the pool is empty.
    /// A sheet of at most MainThreadMaxPixels decodes here at once; a larger one is requested, up to MaxInFlight at a time.
    /// </summary>
    internal Ask Request(string path, long cap)
    {
        // The path itself is the as-is key, so only as-is entries are ever requested.
        if (_held.ContainsKey(path)) return Ask.Held;
        if (_pending.ContainsKey(path)) return Ask.Pending;
        if (!_sizes.TryGetValue(path, out var size))
        {
            // Only the header is read here.
            var (w, h) = Stitchwork.Util.IOUtil.ReadPngDimensions(path);
            // A header with no positive size is not cached, so a later Request reads it again.
            if (w <= 0 || h <= 0) return Ask.Bad;
            _sizes[path] = size = new Vector2Int(w, h);
        }
        // Decoded size is 4 bytes a pixel, whatever the file size on disk. A 2048x1024 sheet needs
        // 2048*1024*4 = 8,388,608 bytes.
        var need = (long)size.x * size.y * 4L;
        // Held bytes and reservations for requests still out both count toward the cap. When both
        // are zero, any sheet is let in, even one larger than the cap alone, so a single oversized
        // sheet is never declined forever.
        if (Bytes + InFlightBytes > 0 && Bytes + InFlightBytes + need > cap) return Ask.Full;
        // Exactly 1024x1024 = 1,048,576 pixels still decodes here, while 1025x1024 goes out as a
        // request.
        if ((long)size.x * size.y <= MainThreadMaxPixels)
        {
            Decode(path);
            return _held.ContainsKey(path) ? Ask.Decoded : Ask.Bad;
        }
        // Only requests count toward MaxInFlight, so main-thread decodes above never hit this
        // limit.
        if (_pending.Count >= MaxInFlight) return Ask.Full;
        // The requested texture is not readable, matching the as-is entry that Decode(path) holds.
        var p = DownloadedTextureParams.Default;
        p.readable = false;
        var req = UnityWebRequestTexture.GetTexture(Stitchwork.Util.IOUtil.FileUrl(path), p);
        _pending[path] = new Pending { Req = req, Op = req.SendWebRequest(), Bytes = need };
        InFlightBytes += need;
        return Ask.Sent;
    }

    /// <summary>Move finished requests into the held set; returns how many finished.</summary>
    internal int Poll()
    {
        if (_pending.Count == 0) return 0;
        List<string> done = null;
        // Finished paths are collected first because _pending cannot change while it is
        // enumerated. The list is made only when something finished.
        foreach (var kv in _pending)
            if (kv.Value.Op.isDone) (done ??= new List<string>()).Add(kv.Key);
        if (done == null) return 0;
        foreach (var path in done)
        {
            var pending = _pending[path];
            _pending.Remove(path);
            // The reservation is released whether or not the request produced a texture.
            InFlightBytes -= pending.Bytes;
            var tex = pending.Req.result == UnityWebRequest.Result.Success
                      ? DownloadHandlerTexture.GetContent(pending.Req) : null;
            if (tex == null)
            {
                Failed++;
                // Only the first failure's message is kept; later failures only raise Failed.
                FirstError ??= Path.GetFileName(path) + ": " + pending.Req.error;
            }
            // The request is disposed once its content is taken, and the texture outlives it.
            pending.Req.Dispose();
            if (tex == null) continue;
            if (_held.ContainsKey(path)) { UnityEngine.Object.Destroy(tex); continue; }
            tex.wrapMode = TextureWrapMode.Clamp;
            // This flag keeps Resources.UnloadUnusedAssets from unloading a held texture that no
            // scene object references yet.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The same edge correction a blocking decode applies.
            TexUtil.CleanEdges(tex);
            _held[path] = tex;
            Bytes += Size(tex);
        }
        return done.Count;
    }

    internal bool InFlight(List<string> paths)
    {
        foreach (var p in paths) if (_pending.ContainsKey(p)) return true;
        return false;
    }

    internal bool TryGetSize(string path, out int width, out int height)
    {
        var known = _sizes.TryGetValue(path, out var size);
        width = size.x;
        height = size.y;
        return known;
    }

    /// <summary>
    /// Hand over one entry's texture: the caller takes ownership and the stash lets go of it.
    ///
    /// A request still out for the path is polled first. If it still has not finished, it is aborted and nothing is returned.
    /// </summary>
    internal Texture2D Take(string path, bool readable = false)
    {
        // Requests are only made for the as-is entry, so a readable take never waits on one.
        if (!readable && _pending.ContainsKey(path))
        {
            // Polling first collects a request that has just finished into the held set instead of
            // discarding it.
            Poll();
            // A request still out is aborted and its reservation freed, and null is returned, so
            // Load falls back to a blocking decode.
            if (_pending.Remove(path, out var abandoned))
            {
                InFlightBytes -= abandoned.Bytes;
                abandoned.Req.Abort();
                abandoned.Req.Dispose();
                return null;
            }
        }
        // Ownership passes to the caller, so the texture is uncounted here but not destroyed.
        if (!_held.Remove(Key(path, readable), out var tex)) return null;
        Bytes -= Size(tex);
        return tex;
    }

    /// <summary>Take, falling back to a direct decode for anything not held.</summary>
    internal Texture2D Load(string path, bool readable = false)
    {
        var tex = Take(path, readable);
        return tex != null ? tex : DecodeNow(path, readable);
    }

    /// <summary>Release the held decodes of the given entries.</summary>
    internal void Drop(List<string> paths)
    {
        foreach (var p in paths)
        foreach (var key in new[] { p, Key(p, true) })
            if (_held.Remove(key, out var tex))
            {
                Bytes -= Size(tex);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
    }

    /// <summary>
    /// Keep exactly the given entries: requests still out for any other path are aborted, and any other held decode is released.
    /// </summary>
    internal void KeepOnly(HashSet<string> paths)
    {
        List<string> cancel = null;
        foreach (var key in _pending.Keys)
            if (!paths.Contains(key)) (cancel ??= new List<string>()).Add(key);
        if (cancel != null)
        {
            foreach (var path in cancel)
            {
                var pending = _pending[path];
                _pending.Remove(path);
                InFlightBytes -= pending.Bytes;
                pending.Req.Abort();
                pending.Req.Dispose();
            }
        }
        // The same list is reused to collect held keys.
        cancel?.Clear();
        foreach (var key in _held.Keys)
            if (!paths.Contains(key) && !(key.EndsWith("|r", StringComparison.Ordinal) && paths.Contains(key.Substring(0, key.Length - 2))))
                (cancel ??= new List<string>()).Add(key);
        if (cancel != null) Drop(cancel);
    }

    internal void Clear()
    {
        foreach (var pending in _pending.Values)
        {
            pending.Req.Abort();
            pending.Req.Dispose();
        }
        _pending.Clear();
        // Only textures still held are destroyed; taken ones already belong to their callers.
        foreach (var tex in _held.Values) if (tex != null) UnityEngine.Object.Destroy(tex);
        _held.Clear();
        // With sizes cleared, the next Request reads each header again.
        _sizes.Clear();
        Bytes = InFlightBytes = 0;
        Failed = 0;
        FirstError = null;
    }

    /// <summary>
    /// The blocking decode, plus the edge correction a finished request also gets. A non-readable result frees its CPU copy;
    /// a readable one is held under its own key, apart from the as-is entry.
    /// </summary>
    internal static Texture2D DecodeNow(string path, bool readable = false)
    {
        var tex = TexUtil.LoadFromPNG(path, makeNoLongerReadable: !readable);
        TexUtil.CleanEdges(tex);
        return tex;
    }

    /// <summary>
    /// The "|r" suffix lets a path's readable decode be held apart from its as-is entry.
    /// </summary>
    private static string Key(string path, bool readable) => readable ? path + "|r" : path;

    /// <summary>
    /// A null texture counts as 0, matching the nothing that Decode added for it.
    /// </summary>
    private static long Size(Texture2D tex) => tex == null ? 0 : (long)tex.width * tex.height * 4;
}
