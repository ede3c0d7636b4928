/*
 * Makes foreground art in front of the player character see-through. A second, disabled camera
 * renders the scene with that art hidden, and its image is blended into the main camera's frame
 * inside a soft circle around the character. Tick runs each frame: it switches mode, reattaches to
 * the current main camera and rescans the scene into lists of foreground pieces, ground pieces and
 * black sprites. RenderBehind then sizes the targets, records the ground mask, renders the
 * hidden-foreground view and sets the window's shader values, and the _mix buffer blits that view
 * over the frame. In dark-only mode each art's brightness is read back from the GPU in batches,
 * and art not yet read counts as dark until its reading arrives and triggers a rescan.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Stitchwork.Util;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Stitchwork.Handlers;

/// <summary>
/// All state is static, so one window serves one main camera at a time.
/// </summary>
internal static class ForegroundWindow {

	// Off, a window onto the world behind (a hole where the foreground was),
	// or a debug view of it.
	private enum Mode { Off, Window, Debug }
	/// <summary>
	/// Only SetMode changes this, and it stores a non-Off mode only once the material and command
	/// buffers exist.
	/// </summary>
	private static Mode _mode = Mode.Off;

	/// <summary>
	/// The camera that the mix buffer and hook are attached to; Tick compares it with Camera.main
	/// to reattach.
	/// </summary>
	private static Camera _main;
	/// <summary>
	/// Copies _main's settings before each render and draws into _rt with the foreground pieces
	/// forced off.
	/// </summary>
	private static Camera _behind;
	private static ForegroundWindowHook _hook;
	/// <summary>
	/// EnsureTarget compares _rt and _rtFormat with the camera's size, HDR format and MSAA to
	/// decide on a rebuild.
	/// </summary>
	private static RenderTexture _rt;
	private static RenderTextureFormat _rtFormat;
	private static CommandBuffer _mix;
	private static CommandBuffer _groundDraw;
	private static Material _mat;
	/// <summary>
	/// While the shader is missing, SetMode is retried every Tick; this flag keeps the warning to a
	/// single log.
	/// </summary>
	private static bool _noShader;

	// The ground pass of ForegroundWindow.shader.
	private const int GroundPass = 2;
	/// <summary>
	/// _Window carries the hero's viewport x and y plus the radius and feather in pixels; _Screen
	/// carries pixel width, height and strength.
	/// </summary>
	private static readonly int WindowId = Shader.PropertyToID("_Window");
	private static readonly int ScreenId = Shader.PropertyToID("_Screen");
	private static readonly int FrameId = Shader.PropertyToID("_SwFrame");
	private static readonly int MaskId = Shader.PropertyToID("_SwMask");
	private static readonly int MaskRawId = Shader.PropertyToID("_SwMaskRaw");

	// The soft ramp of the ground mask, one level per halving.
	private static readonly int[] MaskLevelIds =
		[
			Shader.PropertyToID("_SwMask1"), Shader.PropertyToID("_SwMask2"),
			Shader.PropertyToID("_SwMask3"), Shader.PropertyToID("_SwMask4"),
			Shader.PropertyToID("_SwMask5"), Shader.PropertyToID("_SwMask6"),
		];
	/// <summary>
	/// The number of halvings DrawGround uses, set by EnsureTarget from the screen height.
	/// </summary>
	private static int _softLevels = 1;
	// Rescanned on scene entry and once a second.
	private static float _nextScan;

	private static RenderTexture _groundRt;
	private static bool _groundPass;

	/// <summary>
	/// Verdict accepts only these shader names, or any name containing Grass.
	/// </summary>
	private static readonly HashSet<string> SceneShaders = new()
	{
		"Sprites/Lit", "Sprites/Default", "Sprites/Cherry-Default",
		"Sprites/Diffuse", "Hollow Knight/Grass-Diffuse",
		"Hollow Knight/Grass-Default", "Custom/ScrollTexture",
		"Custom/Sway Coral Sprites-Diffuse"
	};

	// The foreground pieces hidden while the view behind renders.
	private static readonly List<Renderer> _pieces = new();

	// Reused every frame the window is live, hidden during a window render.
	private static readonly List<Renderer> _hidden = new();
	/// <summary>
	/// -1 forces a scan; SetMode resets it so that a mode change rescans.
	/// </summary>
	private static int _scanScene = -1;  // the scene the lists were built for

	private static readonly MaterialPropertyBlock _block = new();

	// The ground pieces drawn into the mask, with how many submeshes each has.
	private static readonly List<(Renderer r, int passes)> _ground = new();

	/// <summary>
	/// The render-data transforms of each tk2dTileMap; MeshRenderers under them count as ground
	/// tiles.
	/// </summary>
	private static readonly HashSet<Transform> _tileRoots = new();
	private static int _tileScene = -1;

	/// <summary>
	/// Rebuilt every scan; foreground under any of these is counted as excluded and never hidden.
	/// </summary>
	private static readonly HashSet<Transform> _maskers = new();

	/// <summary>
	/// One bounds per water region, raised at the top; rebuilt together with the tile roots once
	/// per scene.
	/// </summary>
	private static readonly List<Bounds> _water = new();
	/// <summary>
	/// Both caches are keyed by texture instance ID and cleared on scene change.
	/// </summary>
	private static readonly Dictionary<int, bool> _waterTex = new();
	private static readonly Dictionary<int, bool> _blackTex = new();

	private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

	// A tint at or below BlackTint counts as black; art whose tinted luma is
	// below DarkLuma counts as dark.
	private const float BlackTint = 0.02f;
	/// <summary>
	/// Example: art reading 0.5 under a grey tint of luma 0.2 gives 0.1, below 0.12, so it fades;
	/// under a white tint it gives 0.5 and stays solid.
	/// </summary>
	private const float DarkLuma = 0.12f;

	// The art readings: a Grid x Grid sheet of Cell-sized cells, one queued
	// art per cell, with one cell left empty and one drawn white to tell
	// whether the read-back comes upside down.
	private const int Cell = 32;
	/// <summary>
	/// The sheet is 512x512 with 256 cells, and 254 of them hold art. Cell 15, the end of the
	/// bottom row, stays empty, and cell 255, the top-right corner, is white. A flipped read moves
	/// row 15 to row 0, so the empty cell then reads white.
	/// </summary>
	private const int Grid = 16;
	private const int ArtSize = Cell * Grid;
	private const int PerBatch = Grid * Grid - 2;
	private const int EmptyCell = Grid - 1;
	private const int WhiteCell = Grid * Grid - 1;

	// Keyed by the texture instance, its update count and the sprite.
	private static bool _artInFlight;
	/// <summary>
	/// ArtRead sets this so that a later scan logs the dark-only counts once.
	/// </summary>
	private static bool _logGate;
	private static bool _artWarned;
	/// <summary>
	/// A luma of -1 marks art that could not be read, and LooksDark treats it as dark.
	/// </summary>
	private static readonly Dictionary<(int id, uint v, int sprite), float> _artLuma = new();
	private static readonly List<((int id, uint v, int sprite) key, Texture tex, Sprite sprite)> _artQueue = new();
	private static readonly HashSet<(int id, uint v, int sprite)> _artQueued = new();
	private static RenderTexture _artRt;
	private static Material _artMat;

	/// <summary>
	/// _openPass is true only when the material has more than three passes.
	/// </summary>
	private const int OpenPass = 3;
	private static bool _openPass;
	private static CommandBuffer _openDraw;
	private static readonly List<SpriteRenderer> _blackSprites = new();

	private static bool _debug = false;

	// --------------------------------------------------------------- lifecycle

	internal static void Tick() {
		// Debug outranks the config switch. When the shader is missing, SetMode leaves _mode Off.
		Mode want = _debug ? Mode.Debug
			: Plugin.Config.SeeThroughForeground ? Mode.Window
			: Mode.Off;
		if (want != _mode) SetMode(want);
		if (_mode == Mode.Off) return;

		// Camera.main can change or be null; Attach with null only detaches.
		Camera cam = Camera.main;
		// Reattach across camera swaps.
		if (cam != _main) Attach(cam);

		int scene = SceneManager.GetActiveScene().handle;
		// Scans on a scene change, when the one-second timer runs out, or when ArtRead zeroes the
		// timer.
		if (scene != _scanScene || Time.unscaledTime >= _nextScan) Scan(scene);
	}

	private static void SetMode(Mode want) {
		// The material and the three buffers are made once, on the first switch away from Off, and
		// are kept through later switches to Off.
		if (want != Mode.Off && _mat == null) {
			if (TexUtil.ForegroundWindowShader == null) {
				// A missing or unsupported shader: say so once, and run the
				// handler disabled.
				if (!_noShader) Plugin.Logger.LogWarning(
					"[ForegroundWindow] ForegroundWindow.shader is not in the loaded " +
					"assetbundle or not supported here: see-through foreground is off.");
				_noShader = true;
				return;
			}
			_mat = new Material(TexUtil.ForegroundWindowShader) { hideFlags = HideFlags.HideAndDontSave };
			_mix = new CommandBuffer { name = "Stitchwork see-through foreground" };
			_groundDraw = new CommandBuffer { name = "Stitchwork see-through ground" };
			_openDraw = new CommandBuffer { name = "Stitchwork see-through ground openings" };
			// With three or fewer passes the ground mask is skipped and DrawGround records
			// nothing.
			_groundPass = _mat.passCount > GroundPass;
			_openPass = _mat.passCount > OpenPass;
			if (!_groundPass) Plugin.Logger.LogWarning(
				"[ForegroundWindow] the loaded ForegroundWindow.shader has no ground " +
				"pass (an old stitchwork.assetbundle beside the DLL?): the window can " +
				"show the terrain fill.");
		}
		_mode = want;
		// Shutdown frees the cameras and targets but keeps the material and buffers.
		if (_mode == Mode.Off) Shutdown();
		else {
			// _mix stays empty until EnsureTarget creates _rt, and RenderBehind rebuilds it then.
			BuildMix();
			_scanScene = -1;  // rescan the new scene
		}
		StitchworkConfig c = Plugin.Config;
		Plugin.Logger.LogInfo($"[ForegroundWindow] {_mode}: cut {c.SeeThroughCut}, radius {c.SeeThroughRadius}, feather {c.SeeThroughFeather}, " +
		                      $"strength {c.SeeThroughStrength}, dark only {c.SeeThroughDarkOnly}, ground mask {c.SeeThroughGroundMask}");
	}

	// ------------------------------------------------------------------- scan

	private static void Scan(int scene) {
		bool sceneChanged = scene != _scanScene;
		_scanScene = scene;
		// Caches and art readings drop only on a scene change; the piece lists below are rebuilt
		// on every scan.
		if (sceneChanged) {
			_blackTex.Clear();
			_waterTex.Clear();
			_artLuma.Clear();
		}
		_nextScan = Time.unscaledTime + 1f;
		_pieces.Clear();
		_ground.Clear();
		_blackSprites.Clear();

		HeroController hero = GameBridge.Hero;
		Renderer heroRenderer = hero != null ? hero.GetComponent<Renderer>() : null;
		// The lists stay empty, so nothing is hidden until the hero exists.
		if (heroRenderer == null) return;  // no window this pass

		Stopwatch sw = Stopwatch.StartNew();
		float heroZ = hero.transform.position.z;
		float cut = Mathf.Max(0f, Plugin.Config.SeeThroughCut);
		// With hero z 0 and cut 2, heroCut is -2: a piece at z -3 can fade, one at z -1 cannot.
		// Ground candidates lie between z -2 and 2.
		float heroCut = heroZ - cut;  // z forward: nearer the camera
		int layer = heroRenderer.sortingLayerID;
		int excluded = 0;             // under a masker
		int kept = 0;                 // coloured art in the dark-only mode
		int water = 0;                // kept on the water region
		bool darkOnly = Plugin.Config.SeeThroughDarkOnly;
		bool groundMask = Plugin.Config.SeeThroughGroundMask;

		CollectMaskers();  // before the loops below ask
		// Tile roots and water are tracked by their own scene handle, so they are gathered once
		// per scene.
		if (_tileScene != scene) {
			_tileScene = scene;
			_tileRoots.Clear();
			foreach (tk2dTileMap tileMap in Object.FindObjectsByType<tk2dTileMap>(FindObjectsSortMode.None))
				if (tileMap != null && tileMap.renderData != null) _tileRoots.Add(tileMap.renderData.transform);
			CollectWater();
		}
		int cullingMask = _main != null ? _main.cullingMask : -1;
		Transform cameraRoot = _main != null ? _main.transform.root : null;
		// Name lists exist only on a scene change, so the logs below print once per scene.
		List<string> notGround = sceneChanged ? new List<string>() : null;
		List<string> ground = sceneChanged ? new List<string>() : null;
		List<string> waterKept = sceneChanged && _water.Count > 0 ? new List<string>() : null;
		foreach (SpriteRenderer sr in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)) {
			// A null verdict means art in front of the cut. Each such sprite is either excluded
			// under a masker, kept as water art over water, kept as coloured art in dark-only
			// mode, or hidden.
			if (Verdict(sr, heroCut, layer) == null) {
				bool black = false;
				if (UnderAny(sr.transform, _maskers)) excluded++;
				else if (OnWater(sr) && IsWaterArt(sr)) {
					water++;
					if (waterKept != null) waterKept.Add(Describe(sr));
				} else if (darkOnly && !LooksDark(sr, out black))
					kept++;  // artwork with its colour intact
				else {
					_pieces.Add(sr);
					if (black) _blackSprites.Add(sr);
				}
			} else if (groundMask && NearGround(sr, heroCut, heroZ + cut) && IsBlackSolid(sr)) {
				string not = NotGround(sr, layer, cullingMask, cameraRoot);
				if (not == null) _ground.Add((sr, 1));
				if (ground != null) (not == null ? ground : notGround).Add(not == null ? Describe(sr) : Describe(sr) + " (" + not + ")");
			}
		}
		// Tilemap tiles are MeshRenderers under a tk2dTileMap.
		foreach (MeshRenderer mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)) {
			if (Verdict(mr, heroCut, layer) == null) {
				if (UnderAny(mr.transform, _maskers)) excluded++;
				else {
					// The black flag is discarded, so only sprites feed _blackSprites.
					if (darkOnly && !LooksDark(mr, out _)) kept++;
					else _pieces.Add(mr);
				}
			} else if (groundMask && NearGround(mr, heroCut, heroZ + cut) && UnderAny(mr.transform, _tileRoots)) {
				string not = NotGround(mr, layer, cullingMask, cameraRoot);
				// A tile mesh is drawn once per shared material, as submesh indices, with at least
				// one.
				if (not == null) _ground.Add((mr, Mathf.Max(1, mr.sharedMaterials.Length)));
				else notGround?.Add(Describe(mr) + " (" + not + ")");
			}
		}
		// Sends the art that LooksDark queued during this scan; the readings come back later
		// through ArtRead.
		if (darkOnly) ReadQueuedArt();
		if (ground != null) {
			Plugin.Logger.LogInfo($"[ForegroundWindow] {SceneManager.GetActiveScene().name}: {_pieces.Count} foreground piece(s), " +
				$"{excluded} kept under a hidden room's cover, {_ground.Count} ground piece(s){(groundMask ? "" : " (ground mask off)")}, " +
				$"scan {sw.Elapsed.TotalMilliseconds:F1} ms");
			if (ground.Count > 0 || notGround.Count > 0)
				Plugin.Logger.LogInfo($"[ForegroundWindow] ground sprites: {List(ground)}; not ground: {List(notGround)}");
			if (waterKept != null) Plugin.Logger.LogInfo($"[ForegroundWindow] water: {water} piece(s) stay solid on {_water.Count} water region(s): {List(waterKept)}");
		}
		// Once the art readings arrive.
		if (_logGate && darkOnly && !_artInFlight) {
			_logGate = false;
			Plugin.Logger.LogInfo($"[ForegroundWindow] {SceneManager.GetActiveScene().name}, dark only: {_pieces.Count} piece(s) fade, " +
			               $"{kept} coloured piece(s) stay solid; {_artLuma.Count} art reading(s)");
		}
	}

	/// <summary>
	/// Returns the first reason a ground candidate is not ground, or null: the camera culls its
	/// layer, it sorts on a different layer from the hero, it sits under the camera's root, or a
	/// sprite's alpha is below 0.99. A mask of -1 passes every layer.
	/// </summary>
	private static string NotGround(Renderer r, int layer, int cullingMask, Transform cameraRoot) {
		if ((cullingMask & (1 << r.gameObject.layer)) == 0) return "camera layer " + LayerMask.LayerToName(r.gameObject.layer);
		if (r.sortingLayerID != layer) return "sorting layer " + r.sortingLayerName;
		if (cameraRoot != null && r.transform.IsChildOf(cameraRoot)) return "follows the camera";
		if (r is SpriteRenderer sr && sr.color.a < 0.99f) return $"alpha {sr.color.a:F2}";
		return null;
	}

	/// <summary>
	/// Parent and name plus the world size in whole units, used only in logs.
	/// </summary>
	private static string Describe(Renderer r) {
		Vector3 size = r.bounds.size;
		Transform parent = r.transform.parent;
		return (parent != null ? parent.name + "/" : "") +
			$"{r.name} {size.x:F0}x{size.y:F0}";
	}

	/// <summary>
	/// Prints at most ten names; thirteen items print ten plus "and 3 more".
	/// </summary>
	private static string List(List<string> items) =>
		items.Count == 0 ? "none"
			: string.Join(", ", System.Linq.Enumerable.Take(items, 10)) + (items.Count > 10 ? $" and {items.Count - 10} more" : "");

	/// <summary>
	/// Inclusive at both ends, and it tests the transform's z rather than the bounds.
	/// </summary>
	private static bool NearGround(Renderer r, float frontZ, float backZ) {
		float z = r.transform.position.z;
		return z >= frontZ && z <= backZ;
	}

	// Terrain fills draw the black_solid texture.
	private static bool IsBlackSolid(SpriteRenderer r) {
		Sprite frame = r.sprite;
		if (frame == null) return false;
		Texture2D tex = frame.texture;
		if (tex == null) return false;
		// Cached per texture instance; the name is compared ignoring case.
		int id = tex.GetInstanceID();
		if (!_blackTex.TryGetValue(id, out bool black))
			_blackTex[id] = black = string.Equals(tex.name, "black_solid", System.StringComparison.OrdinalIgnoreCase);
		return black;
	}

	// The scene's water regions, by their colliders' bounds.
	private const float WaterSurfaceRise = 2f;
	/// <summary>
	/// Looked up by name once; where no such type exists, _water stays empty and nothing counts as
	/// water.
	/// </summary>
	private static System.Type _waterType;
	private static bool _waterLooked;

	private static void CollectWater() {
		_water.Clear();
		if (!_waterLooked) {
			_waterLooked = true;
			_waterType = AccessTools.TypeByName("SurfaceWaterRegion");
		}
		if (_waterType == null) return;
		foreach (Object o in Object.FindObjectsByType(_waterType, FindObjectsSortMode.None)) {
			if (o is not Component c || c == null) continue;
			// Only regions with an enabled 2D collider count.
			if (!c.TryGetComponent(out Collider2D col) || !col.enabled) continue;
			Bounds b = col.bounds;
			// Reach a little above the region's top edge.
			b.max = new Vector3(b.max.x, b.max.y + WaterSurfaceRise, b.max.z);
			_water.Add(b);
		}
	}

	// Renderers whose bounds overlap a water region.
	private static bool OnWater(Renderer r) {
		// An overlap test in x and y only, inclusive at the edges; z is ignored.
		if (_water.Count == 0) return false;
		Bounds b = r.bounds;
		foreach (Bounds w in _water) {
			if (b.min.x <= w.max.x && b.max.x >= w.min.x &&
				b.min.y <= w.max.y && b.max.y >= w.min.y) return true;
		}
		return false;
	}

	// Checked once per texture instance.
	private static bool IsWaterArt(SpriteRenderer r) {
		Sprite s = r.sprite;
		if (s == null) return false;
		Texture2D tex = s.texture;
		if (tex == null) return false;
		int id = tex.GetInstanceID();
		if (!_waterTex.TryGetValue(id, out bool water)) {
			// The cleaned name is compared with two names, ignoring case, and the answer is cached
			// per texture instance.
			string name = T2DUtil.CleanTextureName(tex.name);
			_waterTex[id] = water = string.Equals(name, "Water", System.StringComparison.OrdinalIgnoreCase) ||
				string.Equals(name, "Core_Glows", System.StringComparison.OrdinalIgnoreCase);
		}
		return water;
	}

	// The maskers' own registry, a static list on their base type, read by
	// reflection.
	private static void CollectMaskers() {
		// Rebuilt on each scan. The type and field are looked up once and skipped when
		// GameBridge.IsHK1 is true; without a list, nothing is excluded.
		_maskers.Clear();
		if (!_maskerLooked) {
			_maskerLooked = true;
			System.Type maskerType = GameBridge.IsHK1 ? null : AccessTools.TypeByName("MaskerBase");
			if (maskerType != null) _maskerList = AccessTools.Field(maskerType, "_maskerList");
		}
		if (_maskerList == null || _maskerList.GetValue(null) is not System.Collections.IList list) return;
		foreach (object o in list) {
			if (o is Component c && c != null) _maskers.Add(c.transform);
		}
	}

	private static bool _maskerLooked;
	private static System.Reflection.FieldInfo _maskerList;

	/// <summary>
	/// Walks up from t through its parents, so t itself counts; an empty set returns false at once.
	/// </summary>
	private static bool UnderAny(Transform t, HashSet<Transform> roots) {
		if (roots.Count == 0) return false;
		while (t != null) {
			if (roots.Contains(t)) return true;
			t = t.parent;
		}
		return false;
	}

	/// <summary>
	/// Returns null for art that may be hidden, or else the first reason it may not: not a sprite
	/// or mesh renderer, a different sorting layer, at or behind the cut, no shader, an unlisted
	/// shader, or tint alpha below 0.99.
	/// </summary>
	internal static string Verdict(Renderer r, float cutZ, int layer) {
		if (r is not SpriteRenderer && r is not MeshRenderer) return r.GetType().Name;
		if (r.sortingLayerID != layer) return $"layer {r.sortingLayerName}";
		if (r.transform.position.z >= cutZ) return "behind the cut";
		Material mat = r.sharedMaterial;
		if (mat == null || mat.shader == null) return "no shader";
		string shader = mat.shader.name;
		if (!SceneShaders.Contains(shader) &&
			shader.IndexOf("Grass", System.StringComparison.OrdinalIgnoreCase) < 0)
			return $"shader {shader}";
		float a = Tint(r).a;
		return a < 0.99f ? $"alpha {a:F2}" : null;
	}

	// The renderer's colour: the sprite's own Color, else whatever the
	// property block or the material carries.
	internal static Color Tint(Renderer r) {
		if (r is SpriteRenderer sr) return sr.color;
		// _block is shared and overwritten on every call.
		if (r.HasPropertyBlock()) {
			r.GetPropertyBlock(_block);
			if (_block.HasColor("_Color")) return _block.GetColor("_Color");
		}
		Material mat = r.sharedMaterial;
		return mat != null && mat.HasProperty("_Color") ? mat.color : Color.white;
	}

	private static void Attach(Camera cam) {
		// Detaching first keeps the mix buffer and hook off any earlier camera.
		Detach();
		if (cam == null) return;
		_main = cam;
		_main.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _mix);
		_hook = cam.gameObject.AddComponent<ForegroundWindowHook>();
		// The behind camera survives camera swaps and is destroyed only by Shutdown.
		if (_behind == null) {
			_behind = new GameObject("Stitchwork Foreground Window") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<Camera>();
			_behind.enabled = false;  // rendered on demand, driven by the hook
		}
	}

	private static void Detach() {
		// Leaves _behind in place; only Shutdown destroys it.
		if (_main != null) _main.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _mix);
		if (_hook != null) Object.Destroy(_hook);
		_main = null;
		_hook = null;
	}

	private static void Shutdown() {
		Detach();
		_pieces.Clear();
		_ground.Clear();
		_blackSprites.Clear();
		ReleaseTargets();
		ReleaseArtTarget();
		if (_behind != null) Object.Destroy(_behind.gameObject);
		_behind = null;
	}

	// ----------------------------------------------- the camera's target

	private static void ReleaseTargets() {
		if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
		if (_groundRt != null) { _groundRt.Release(); Object.Destroy(_groundRt); _groundRt = null; }
	}

	internal static void RenderBehind(Camera main) {
		// Ignores any camera other than the attached one.
		if (_mode == Mode.Off || main != _main || _behind == null) return;

		HeroController hero = GameBridge.Hero;
		Renderer heroRenderer = hero != null ? hero.GetComponent<Renderer>() : null;
		if (heroRenderer == null) {  // zero strength: no window
			_mat.SetVector(ScreenId, Vector4.zero);
			return;
		}
		// _mix holds a reference to the old _rt, so a rebuilt target needs a rebuilt mix.
		if (EnsureTarget(main)) BuildMix();

		// Copying each frame follows the main camera's transform and settings; the lines after
		// undo what must differ.
		_behind.CopyFrom(main);
		_behind.enabled = false;
		_behind.RemoveAllCommandBuffers();
		_behind.depthTextureMode = DepthTextureMode.None;
		// The whole target, whatever the main camera's viewport.
		_behind.rect = new Rect(0f, 0f, 1f, 1f);
		_behind.targetTexture = _rt;
		_behind.projectionMatrix = main.projectionMatrix;

		// RemoveAllCommandBuffers ran just above, so DrawGround adds the ground buffer again for
		// this render.
		DrawGround();

		_hidden.Clear();
		foreach (Renderer r in _pieces) {
			if (r == null || !r.enabled || r.forceRenderingOff) continue;  // keep what the game hides
			// Hides the piece for this render only; the finally block restores it even if Render
			// throws.
			r.forceRenderingOff = true;
			_hidden.Add(r);
		}
		bool saved = GL.invertCulling;
		// A negative determinant of projection times view means a mirrored image, so face culling
		// is inverted to match.
		GL.invertCulling = (main.projectionMatrix * main.worldToCameraMatrix).determinant < 0;
		try {
			_behind.Render();
		} finally {
			GL.invertCulling = saved;
			foreach (Renderer r in _hidden)
				if (r != null) r.forceRenderingOff = false;
		}

		// Open the ground mask under the black pieces.
		OpenMaskUnderBlack(main);

		Vector3 p = main.WorldToViewportPoint(heroRenderer.bounds.center);
		// On a 2160-pixel-high screen scale is 2, so a radius of 150 becomes 300 pixels.
		float scale = main.pixelHeight / 1080f;  // shader sizes are 1080p
		StitchworkConfig c = Plugin.Config;
		// The feather is capped at the radius before scaling.
		_mat.SetVector(WindowId, new Vector4(
			p.x, p.y,
			c.SeeThroughRadius * scale,
			Mathf.Min(c.SeeThroughFeather, c.SeeThroughRadius) * scale));
		_mat.SetVector(ScreenId, new Vector4(
			main.pixelWidth, main.pixelHeight, Mathf.Clamp01(c.SeeThroughStrength), 0f));
	}

	// ------------------------------------------------------ ground draws
	// The ground pieces drawn through the material's ground pass into the
	// mask, then softened down and back up the levels.
	private static void DrawGround() {
		_groundDraw.Clear();  // clears this buffer, not the camera's
		// Without the pass or the mask the empty buffer is not added to _behind.
		if (!_groundPass || _groundRt == null) return;
		int mw = _groundRt.width, mh = _groundRt.height;
		RenderTextureFormat maskFormat = _groundRt.format;
		_groundDraw.GetTemporaryRT(MaskRawId, mw, mh, 0, FilterMode.Bilinear, maskFormat);
		_groundDraw.SetRenderTarget(MaskRawId);
		_groundDraw.ClearRenderTarget(false, true, Color.clear);
		foreach ((Renderer r, int passes) in _ground) {
			if (r == null || !r.enabled || !r.isVisible) continue;
			for (int i = 0; i < passes; i++) _groundDraw.DrawRenderer(r, _mat, i, GroundPass);
		}
		RenderTargetIdentifier src = MaskRawId;
		// Downward chain: with a 960x540 mask and three levels, the levels are 480x270, 240x135
		// and 120x67.
		for (int i = 0; i < _softLevels; i++) {
			_groundDraw.GetTemporaryRT(MaskLevelIds[i], Mathf.Max(1, mw >> i + 1), Mathf.Max(1, mh >> i + 1), 0, FilterMode.Bilinear, maskFormat);
			_groundDraw.Blit(src, MaskLevelIds[i]);
			src = MaskLevelIds[i];
		}
		// Upward chain from the smallest level back to level 0, then into _groundRt; with one
		// level this loop is skipped.
		for (int i = _softLevels - 2; i >= 0; i--) {
			_groundDraw.Blit(src, MaskLevelIds[i]);
			src = MaskLevelIds[i];
		}
		_groundDraw.Blit(src, _groundRt);
		_groundDraw.ReleaseTemporaryRT(MaskRawId);
		for (int i = 0; i < _softLevels; i++) _groundDraw.ReleaseTemporaryRT(MaskLevelIds[i]);
		// Restore the camera's own target.
		_groundDraw.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
		_behind.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _groundDraw);
	}

	// ------------------------------------------------------------------ mix

	private static void BuildMix() {
		_mix.Clear();
		if (_rt == null) return;
		// Debug copies the frame into a temporary, which is bound as a global texture under
		// _SwFrame, and then draws pass 1.
		if (_mode == Mode.Debug) {
			_mix.GetTemporaryRT(FrameId, -1, -1, 0);
			_mix.Blit(BuiltinRenderTextureType.CameraTarget, FrameId);
			_mix.Blit(_rt, BuiltinRenderTextureType.CameraTarget, _mat, 1);
			_mix.ReleaseTemporaryRT(FrameId);
			return;
		}
		// Window mode blends _rt over the frame with pass 0.
		_mix.Blit(_rt, BuiltinRenderTextureType.CameraTarget, _mat, 0);
	}

	// Matches the view and the ground mask to the camera; true when rebuilt.
	private static bool EnsureTarget(Camera main) {
		int w = main.pixelWidth, h = main.pixelHeight;
		RenderTextureFormat format = main.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
		int msaa = main.allowMSAA ? Mathf.Max(1, QualitySettings.antiAliasing) : 1;
		// Returns early when size, format and MSAA all match.
		if (_rt != null && _rt.width == w && _rt.height == h && _rtFormat == format && _rt.antiAliasing == msaa) return false;

		ReleaseTargets();
		_rt = new RenderTexture(w, h, 24, format) {
			name = "Stitchwork Foreground Window", antiAliasing = msaa, hideFlags = HideFlags.HideAndDontSave
		};
		_rt.Create();
		_rtFormat = format;
		RenderTextureFormat maskFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
			? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;
		// The mask is half size and at least 1x1, in R8 where supported.
		_groundRt = new RenderTexture(Mathf.Max(1, w / 2), Mathf.Max(1, h / 2), 0, maskFormat) {
			name = "Stitchwork Foreground Window Ground", hideFlags = HideFlags.HideAndDontSave
		};
		_groundRt.Create();
		_mat.SetTexture(MaskId, _groundRt);
		// A height of 1080 gives log2(1080/130) of about 3.05, so 3 levels; 720 gives about 2.47,
		// so 2. The result is clamped to 1..6.
		_softLevels = Mathf.Clamp(Mathf.RoundToInt(Mathf.Log(h / 130f, 2f)), 1, MaskLevelIds.Length);
		Plugin.Logger.LogInfo($"[ForegroundWindow] the view without the foreground: {w}x{h} {format}, MSAA {msaa}; " +
		                      $"ground mask {_groundRt.width}x{_groundRt.height} {maskFormat}");
		return true;
	}

	// ------------------------------------------------------------ dark only

	// Black tints count as dark at once; otherwise the art's own reading,
	// times the tint's luma. Art not read yet is queued and counts as dark.
	private static bool LooksDark(Renderer r, out bool black) {
		Color tint = Tint(r);
		// Sprites also multiply in their material colour; for mesh renderers, Tint already falls
		// back to the material.
		if (r is SpriteRenderer) {
			Material spriteMat = r.sharedMaterial;
			if (spriteMat != null && spriteMat.HasProperty("_Color")) tint *= spriteMat.color;
		}
		// Black when the brightest channel is 0.02 or less.
		black = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) <= BlackTint;
		if (black) return true;

		Sprite sprite = null;
		Texture tex;
		if (r is SpriteRenderer sr) {
			sprite = sr.sprite;
			if (sprite == null) return true;
			tex = sprite.texture;
		} else {
			Material mat = r.sharedMaterial;
			tex = mat != null && mat.HasProperty(MainTexId) ? mat.GetTexture(MainTexId) : null;
		}
		// A missing sprite or texture counts as dark.
		if (tex == null) return true;

		(int id, uint v, int sprite) key = (tex.GetInstanceID(), tex.updateCount, sprite != null ? sprite.GetInstanceID() : 0);
		if (_artLuma.TryGetValue(key, out float luma))
			return luma < 0f || luma * (0.299f * tint.r + 0.587f * tint.g + 0.114f * tint.b) < DarkLuma;
		// Queues only when no batch is in flight, below 254 items, and not already queued.
		if (!_artInFlight && _artQueue.Count < PerBatch && _artQueued.Add(key))
			_artQueue.Add((key, tex, sprite));
		return true;
	}

	// Draws the queued art into the sheet, one cell each, and reads it back.
	private static void ReadQueuedArt() {
		int count = _artQueue.Count;
		if (count == 0) return;
		if (_artMat == null) {
			Shader blit = Shader.Find("Hidden/BlitCopy");
			if (blit == null) {
				// Each key is stored as -1 so it is not queued again in this scene.
				foreach (var queued in _artQueue) _artLuma[queued.key] = -1f;
				ClearArtQueue();
				if (!_artWarned) Plugin.Logger.LogWarning(
					"[ForegroundWindow] Hidden/BlitCopy not found: the dark-only gate cannot read the art, " +
					"so it fades all art as before.");
				_artWarned = true;
				return;
			}
			_artMat = new Material(blit) { hideFlags = HideFlags.HideAndDontSave };
		}
		if (_artRt == null) {
			_artRt = new RenderTexture(ArtSize, ArtSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) {
				name = "Stitchwork Foreground Art", hideFlags = HideFlags.HideAndDontSave
			};
			_artRt.Create();
		}

		var keys = new (int id, uint v, int sprite)[count];
		// Draws with GL immediate mode in pixel space into _artRt, then restores the active
		// target.
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = _artRt;
		GL.Clear(false, true, Color.clear);
		GL.PushMatrix();
		GL.LoadPixelMatrix(0f, ArtSize, 0f, ArtSize);
		for (int i = 0; i < count; i++) {
			var (key, tex, sprite) = _artQueue[i];
			keys[i] = key;
			ArtQuad(tex, sprite != null ? UvOf(sprite, tex) : new Rect(0f, 0f, 1f, 1f), CellOf(i));
		}
		ArtQuad(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), WhiteCell);
		GL.PopMatrix();
		RenderTexture.active = previous;
		// Clearing here lets later scans queue again once the batch lands.
		ClearArtQueue();

		_artInFlight = true;
		// The scene is captured so a reading from an earlier scene is dropped.
		int scene = _scanScene;
		AsyncGPUReadback.Request(_artRt, 0, TextureFormat.RGBA32, req => ArtRead(req, keys, scene));
	}

	private static void ArtRead(AsyncGPUReadbackRequest req, (int id, uint v, int sprite)[] keys, int scene) {
		_artInFlight = false;
		// _artInFlight clears even for a dropped reading, letting the next scan queue again.
		if (scene != _scanScene) return;
		if (req.hasError) {
			foreach (var key in keys) _artLuma[key] = -1f;
			if (!_artWarned) Plugin.Logger.LogWarning(
				"[ForegroundWindow] the art read-back failed: the dark-only gate fades that art as before.");
			_artWarned = true;
		} else {
			NativeArray<byte> data = req.GetData<byte>();
			// The white cell lands where the empty one is when the read-back is upside down.
			bool flipped = CellLuma(data, EmptyCell, 0, false) >= 0.99f;
			for (int i = 0; i < keys.Length; i++) {
				int cell = CellOf(i);
				// cell % Grid is the column and cell / Grid the row; item 15 lands in cell 16,
				// column 0, row 1.
				_artLuma[keys[i]] = CellLuma(data, cell % Grid, cell / Grid, flipped);
			}
		}
		_logGate = true;
		// Zeroing the timer makes the next Tick rescan using these readings.
		_nextScan = 0f;  // rescan with the readings
	}

	// Opens the ground mask where black sprites cover the ground.
	private static void OpenMaskUnderBlack(Camera main) {
		// Runs only when the pass exists and there is both ground and black sprites.
		if (!_openPass || _groundRt == null || _ground.Count == 0 || _blackSprites.Count == 0) return;
		_openDraw.Clear();
		_openDraw.SetRenderTarget(_groundRt);
		// Uses the main camera's view and GPU projection for a texture target, so each sprite
		// lands where it appears on screen.
		_openDraw.SetViewProjectionMatrices(main.worldToCameraMatrix, GL.GetGPUProjectionMatrix(main.projectionMatrix, true));
		foreach (SpriteRenderer sr in _blackSprites) {
			if (sr != null && sr.enabled && sr.isVisible) _openDraw.DrawRenderer(sr, _mat, 0, OpenPass);
		}
		// Executes at once rather than being attached to a camera.
		Graphics.ExecuteCommandBuffer(_openDraw);
	}

	// The cell of a queued item, skipping the empty cell.
	private static int CellOf(int item) => item >= EmptyCell ? item + 1 : item;

	private static void ClearArtQueue() {
		_artQueue.Clear();
		_artQueued.Clear();
	}

	private static void ReleaseArtTarget() {
		ClearArtQueue();
		// The sheet is kept while a read-back is pending.
		if (_artRt == null || _artInFlight) return;
		_artRt.Release();
		Object.Destroy(_artRt);
		_artRt = null;
	}

	// The sprite's area of its texture, in UV.
	private static Rect UvOf(Sprite s, Texture tex) {
		// Here textureRect in texels is divided by the texture size; x 64 in a 256-wide texture
		// gives u 0.25.
		if (!s.packed || s.packingMode == SpritePackingMode.Rectangle) {
			Rect rect = s.textureRect;
			return new Rect(rect.x / tex.width, rect.y / tex.height, rect.width / tex.width, rect.height / tex.height);
		}
		// Tightly packed sprites use the bounding box of their mesh UVs.
		Vector2 min = Vector2.one, max = Vector2.zero;
		foreach (Vector2 uv in s.uv) {
			min = Vector2.Min(min, uv);
			max = Vector2.Max(max, uv);
		}
		return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
	}

	private static void ArtQuad(Texture tex, Rect uv, int cell) {
		_artMat.SetTexture(MainTexId, tex);
		_artMat.SetPass(0);
		// Cell 17 sits at x 32, y 32.
		float x = cell % Grid * Cell;
		float y = cell / Grid * Cell;
		// The corners go counterclockwise from bottom-left, with v rising as y rises.
		GL.Begin(GL.QUADS);
		GL.TexCoord2(uv.xMin, uv.yMin);
		GL.Vertex3(x, y, 0f);
		GL.TexCoord2(uv.xMin, uv.yMax);
		GL.Vertex3(x, y + Cell, 0f);
		GL.TexCoord2(uv.xMax, uv.yMax);
		GL.Vertex3(x + Cell, y + Cell, 0f);
		GL.TexCoord2(uv.xMax, uv.yMin);
		GL.Vertex3(x + Cell, y, 0f);
		GL.End();
	}

	// The alpha-weighted luma of one cell; -1 when the cell is all but empty.
	private static float CellLuma(NativeArray<byte> data, int cx, int cy, bool flipped) {
		if (flipped) cy = Grid - 1 - cy;
		double sum = 0d, weight = 0d;
		for (int row = 0; row < Cell; row++) {
			// Each row is ArtSize pixels of four RGBA32 bytes, the format the read-back requested.
			int line = (cy * Cell + row) * ArtSize;
			for (int col = 0; col < Cell; col++) {
				int p = (line + cx * Cell + col) * 4;
				double alpha = data[p + 3] / 255d;
				// Rec. 601 luma weights, scaled to 0..1 and weighted by alpha.
				sum += alpha * (0.299 * data[p] + 0.587 * data[p + 1] + 0.114 * data[p + 2]) / 255d;
				weight += alpha;
			}
		}
		// Weight is summed alpha over 1024 pixels: a cell half covered at full alpha gives 512,
		// while under half a pixel's worth returns -1.
		return weight > 0.5 ? (float)(sum / weight) : -1f;
	}
}
