/*
 * Callers work in rounds. Request reads a file's header, plans the decode from that size, and then
 * decodes in place, starts a background request, or says why it did not. Poll moves finished
 * requests into the held set. Take or Load hands a texture out, and KeepOnly, Drop and Clear
 * retire the rest. Bytes plus InFlightBytes is the running cost compared with the caller's cap.
 * Header sizes and sprite borders are remembered per path until Clear, so they outlive the
 * textures that came from them.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Stitchwork.Util;

/// <summary>
/// Decoded (and, for a .sprite, unpadded) textures kept per file path, shared by the upscalers
/// and the run-start refresh.
///
/// Large files are decoded through UnityWebRequestTexture, so the decode leaves the main
/// thread; small ones are decoded in place. Each file's pixel dimensions are read from its
/// header and kept, so resizes can be planned without the pixels. Textures that finish in the
/// background are flagged DontUnloadUnusedAsset. Clear destroys whatever is still held.
/// </summary>
internal sealed class PngStash(bool unpad = false) {
	/// <summary>
	/// Resident cost of held textures at four bytes per pixel, as computed by Size. It rises on
	/// every insert into the held set and falls on every removal.
	/// </summary>
	internal long Bytes { get; private set; }
	/// <summary>Bytes the in-flight requests will cost once they are resident, counted against
	/// the same cap as held textures.</summary>
	internal long InFlightBytes { get; private set; }

	/// <summary>
	/// Counts background requests that ended without a texture. FirstError keeps only the first
	/// such failure's file name and error, and Clear resets both.
	/// </summary>
	internal int Failed { get; private set; }
	internal string FirstError { get; private set; }

	/// <summary>
	/// Decode synchronously — for the callers that need the texture now and cannot wait a frame
	/// or two.
	/// </summary>
	internal void Decode(string path, bool readable = false) {
		// Readable copies live under a separate key (the path plus "|r"), so one path can be held
		// both readable and not.
		var key = Key(path, readable);
		if (_held.ContainsKey(key)) return;
		var tex = DecodeNow(path, readable, _unpad);
		if (tex == null) return;
		_held[key] = tex;
		Bytes += Size(tex);
	}

	/// <summary>
	/// Ask for a texture without blocking on the disk: decoded or in flight already, or a
	/// request is started. When the header says the decode is large, it goes off the main
	/// thread — up to MaxInFlight at once, each inside the same cap as held textures. Small
	/// files decode here.
	/// </summary>
	internal Ask Request(string path, long cap) {
		// Request works only with the non-readable key, the plain path.
		if (_held.ContainsKey(path)) return Ask.Held;
		if (_pending.ContainsKey(path)) return Ask.Pending;
		// On first sight of a path only the header is read and its size remembered, so repeated
		// requests skip the disk.
		if (!_sizes.TryGetValue(path, out var size)) {
			SpritePad.Border header = default;
			int width, height;
			if (_unpad) {
				if (!IOUtil.ReadSpriteSize(path, out width, out height, out header)) return Ask.Bad;
			} else {
				(width, height) = IOUtil.ReadPngDimensions(path);
				if (width <= 0 || height <= 0) return Ask.Bad;
			}
			size = new Vector2Int(width, height);
			_sizes[path] = size;
			if (header.Any) _borders[path] = header;
		}
		_borders.TryGetValue(path, out var border);
		// Cost includes the sprite border the decode still carries; e.g. a 2000×1000 image with a
		// 2-pixel border on every side costs 2004×1004×4 = 8,048,064 bytes.
		var pixels = (long)(size.x + border.Left + border.Right) * (size.y + border.Bottom + border.Top);
		var cost = pixels * 4;
		// The cap is not applied when nothing is held or in flight, so one file larger than the
		// cap still loads; e.g. with a 32 MiB cap and an empty cache, an 8192×8192 file (256 MiB)
		// is accepted.
		if (Bytes + InFlightBytes > 0 && Bytes + InFlightBytes + cost > cap) return Ask.Full;
		// Small files are decoded here, after the cap check, so they too can be refused as Full.
		if (pixels <= MainThreadMaxPixels) {
			Decode(path);
			return _held.ContainsKey(path) ? Ask.Decoded : Ask.Bad;
		}
		// Here Full means every in-flight slot is taken, not that the byte cap was reached.
		if (_pending.Count >= MaxInFlight) return Ask.Full;
		var p = DownloadedTextureParams.Default;
		p.readable = border.Any; // only the unpad reads the pixels back afterwards
		var req = UnityWebRequestTexture.GetTexture(IOUtil.FileUrl(path), p);
		// The cost is charged to InFlightBytes now. Poll later moves it to Bytes, at the texture's
		// actual size.
		_pending[path] = new Pending { Req = req, Op = req.SendWebRequest(), Bytes = cost, Border = border };
		InFlightBytes += cost;
		return Ask.Sent;
	}

	/// <summary>
	/// Collect whatever has finished since last time: remove each from the in-flight ledger and
	/// hold it in the cache. Returns how many requests finished.
	/// </summary>
	internal int Poll() {
		if (_pending.Count == 0) return 0;
		List<string> done = null;
		// Finished paths are gathered first because the dictionary cannot change while it is
		// enumerated.
		foreach (var (path, p) in _pending) if (p.Op.isDone) (done ??= []).Add(path);
		if (done == null) return 0;
		foreach (var path in done) {
			var p = _pending[path];
			_pending.Remove(path);
			InFlightBytes -= p.Bytes;
			// A failed result counts as a failure, and the request is disposed either way before
			// the texture is used.
			var tex = p.Req.result == UnityWebRequest.Result.Success ? DownloadHandlerTexture.GetContent(p.Req) : null;
			if (tex == null) {
				Failed++;
				FirstError ??= Path.GetFileName(path) + ": " + p.Req.error;
			}
			p.Req.Dispose();
			if (tex == null) continue;
			if (_held.ContainsKey(path)) { Object.Destroy(tex); continue; }
			// Border removal reads the pixels back, which is why Request asked for a readable
			// texture only when a border exists.
			if (p.Border.Any) tex = TexUtil.RemoveBorder(tex, p.Border, markNonReadable: false);
			tex.wrapMode = TextureWrapMode.Clamp;
			// DontUnloadUnusedAsset keeps Unity's unused-asset sweep from freeing a texture
			// referenced only by this cache.
			tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
			TexUtil.CleanEdges(tex);
			_held[path] = tex;
			Bytes += Size(tex);
		}
		// The count includes failed requests.
		return done.Count;
	}

	/// <summary>
	/// True only when one of the paths still has a background request; held, unknown or failed
	/// paths do not count.
	/// </summary>
	internal bool InFlight(List<string> paths) {
		foreach (var path in paths) if (_pending.ContainsKey(path)) return true;
		return false;
	}

	/// <summary>The file's pixel dimensions, whether or not the decode has happened.</summary>
	internal bool TryGetSize(string path, out int width, out int height) {
		// An unknown path yields 0×0 and false. Only Request records sizes; Decode does not.
		var ok = _sizes.TryGetValue(path, out var v);
		width = v.x;
		height = v.y;
		return ok;
	}

	/// <summary>
	/// Hand a cached texture over to its caller, removing it from the cache so the caller owns
	/// it outright. A non-readable request still in flight is polled once; if it has not
	/// finished by then it is cancelled and nothing is returned.
	/// </summary>
	internal Texture2D Take(string path, bool readable = false) {
		// Background requests exist only under the plain path, so only non-readable takes need to
		// look at them.
		if (!readable && _pending.ContainsKey(path)) {
			// One Poll lets a request that has just finished land in the held set, where the
			// removal below picks it up.
			Poll();
			if (_pending.Remove(path, out var pending)) {
				// Still in flight: give back its in-flight budget and let the request go.
				InFlightBytes -= pending.Bytes;
				pending.Req.Abort();
				pending.Req.Dispose();
				return null;
			}
		}
		// A texture handed out no longer counts in Bytes and is no longer destroyed by Drop,
		// KeepOnly or Clear; destroying it is the caller's job.
		if (!_held.Remove(Key(path, readable), out var tex)) return null;
		Bytes -= Size(tex);
		return tex;
	}

	/// <summary>Take a cached texture, decoding on demand if it is not there.</summary>
	internal Texture2D Load(string path, bool readable = false) {
		var tex = Take(path, readable);
		// The fallback decode is returned without being cached or counted.
		return tex != null ? tex : DecodeNow(path, readable, _unpad);
	}

	/// <summary>
	/// Entries are removed by exact stored key, so a readable entry goes only when its "|r" key is
	/// listed.
	/// </summary>
	internal void Drop(List<string> paths) {
		foreach (var path in paths) {
			if (!_held.Remove(path, out var tex)) continue;
			Bytes -= Size(tex);
			if (tex != null) Object.Destroy(tex);
		}
	}

	/// <summary>
	/// Cancel the requests and destroy the textures whose paths are not in the given set.
	/// </summary>
	internal void KeepOnly(HashSet<string> paths) {
		// Requests are cancelled before held textures are dropped, and the one list is cleared and
		// reused between the two passes.
		List<string> stale = null;
		foreach (var path in _pending.Keys)
			if (!paths.Contains(path)) (stale ??= []).Add(path);
		if (stale != null)
			foreach (var path in stale) {
				var pending = _pending[path];
				_pending.Remove(path);
				InFlightBytes -= pending.Bytes;
				pending.Req.Abort();
				pending.Req.Dispose();
			}
		stale?.Clear();
		// Held keys include the "|r" suffix of readable entries, so those are dropped unless the
		// set holds the suffixed key.
		foreach (var path in _held.Keys)
			if (!paths.Contains(path)) (stale ??= []).Add(path);
		if (stale != null) Drop(stale);
	}

	internal void Clear() {
		foreach (var p in _pending.Values) {
			p.Req.Abort(); // a request left running would outlive this cache and land in the next one
			p.Req.Dispose();
		}
		_pending.Clear();
		foreach (var tex in _held.Values) if (tex != null) Object.Destroy(tex);
		_held.Clear();
		// Forgetting sizes and borders makes the next Request read each header again.
		_sizes.Clear();
		_borders.Clear();
		Bytes = InFlightBytes = 0;
		Failed = 0;
		FirstError = null;
	}

	/// <summary>Decode a file and clean its edges, on the calling thread.</summary>
	internal static Texture2D DecodeNow(string path, bool readable = false, bool unpad = false) {
		// Unpadding happens inside this decode, while the background path removes borders after
		// the texture arrives.
		var tex = TexUtil.LoadFromPNG(path, markNonReadable: !readable, unpad: unpad);
		TexUtil.CleanEdges(tex);
		return tex;
	}

	private static string Key(string path, bool readable) => readable ? path + "|r" : path;
	/// <summary>
	/// The long cast keeps large sizes from overflowing int; e.g. 32768×32768×4 = 4,294,967,296,
	/// beyond int.MaxValue.
	/// </summary>
	private static long Size(Texture2D tex) => tex != null ? (long)tex.width * tex.height * 4 : 0;

	private sealed class Pending {
		internal UnityWebRequest Req;
		internal UnityWebRequestAsyncOperation Op;
		/// <summary>What this request costs once resident, counted against the shared cap.</summary>
		internal long Bytes;
		internal SpritePad.Border Border;
	}

	/// <summary>One request for a texture's pixels, and where it stands.</summary>
	internal enum Ask { Sent, Decoded, Held, Pending, Full, Bad, }

	/// <summary>
	/// Request answers Full once this many background requests are pending.
	/// </summary>
	internal const int MaxInFlight = 4;

	/// <summary>Up to this many pixels (a 1024² sheet) the file is decoded synchronously.</summary>
	internal const long MainThreadMaxPixels = 1024 * 1024;

	private readonly bool _unpad = unpad;
	/// <summary>
	/// All four maps compare paths ignoring case, so paths that differ only in case share one
	/// entry.
	/// </summary>
	private readonly Dictionary<string, Texture2D> _held = new(System.StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, Pending> _pending = new(System.StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, Vector2Int> _sizes = new(System.StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, SpritePad.Border> _borders = new(System.StringComparer.OrdinalIgnoreCase);
}
