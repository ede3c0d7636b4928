// Stand-in for the 2D toolkit sprite classes in the game's assembly (host program, not rebuilt):
// sprite collections hold definitions and textures, sprites point at a definition, animators
// step through clip frames each Update. Only the members that src/ calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteDefinition
{
    public enum FlipMode { None, Tk2d, TPackerCW }
    public string name = "";
    public Vector3[] positions = new Vector3[4];
    public Vector2[] uvs = new Vector2[4];
    public Vector3 boundsData0, boundsData1;
    public Vector3[] boundsData = new Vector3[2];
    public Vector3[] normals;
    public Vector4[] tangents;
    public bool complexGeometry;
    public Vector3[] untrimmedBoundsData = new Vector3[2];
    public Vector2 texelSize;
    public FlipMode flipped;
    public Material material;
    public Material materialInst;
    public int materialId;
    public int[] indices = { 0, 3, 1, 2, 3, 0 };
    public bool Valid => name.Length > 0;
    public Vector3 GetBounds() => boundsData1;
    public Bounds GetUntrimmedBounds() => new Bounds(untrimmedBoundsData[0], untrimmedBoundsData[1]);
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public Material[] materials = new Material[0];
    public Material[] materialInsts = new Material[0];
    public Texture[] textures = new Texture[0];
    public Texture2D[] textureInsts = new Texture2D[0];
    public string spriteCollectionName = "";
    public string assetName = "";
    public bool allowMultipleAtlases;
    public bool premultipliedAlpha;
    public tk2dSpriteCollectionData inst => this;
    public int Count => spriteDefinitions.Length;
    public int GetSpriteIdByName(string name) { for (int i = 0; i < spriteDefinitions.Length; i++) if (spriteDefinitions[i].name == name) return i; return -1; }
    public int GetSpriteIdByName(string name, int defaultValue) { var i = GetSpriteIdByName(name); return i < 0 ? defaultValue : i; }
    public tk2dSpriteDefinition GetSpriteDefinition(string name) { var i = GetSpriteIdByName(name); return i < 0 ? null : spriteDefinitions[i]; }
    public bool IsValidSpriteId(int id) => id >= 0 && id < spriteDefinitions.Length;
    public tk2dSpriteDefinition FirstValidDefinition => spriteDefinitions.Length > 0 ? spriteDefinitions[0] : null;
}

public class tk2dBaseSprite : MonoBehaviour
{
    private int _spriteId;
    public tk2dSpriteCollectionData Collection { get; set; }
    public int spriteId { get => _spriteId; set { _spriteId = value; UpdateMaterial(); SpriteChanged?.Invoke(this); } }
    public Color color { get; set; } = Color.white;
    public Vector3 scale { get; set; } = Vector3.one;
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public tk2dSpriteDefinition CurrentSprite => Collection != null && Collection.IsValidSpriteId(_spriteId) ? Collection.spriteDefinitions[_spriteId] : null;
    public event Action<tk2dBaseSprite> SpriteChanged;
    public void SetSprite(int newSpriteId) => spriteId = newSpriteId;
    public void SetSprite(string name) => spriteId = Collection.GetSpriteIdByName(name, 0);
    public void SetSprite(tk2dSpriteCollectionData coll, int newSpriteId) { Collection = coll; spriteId = newSpriteId; }
    public void SetSprite(tk2dSpriteCollectionData coll, string name) { Collection = coll; SetSprite(name); }
    /// <summary>
    /// Build does nothing in this stub; tk2d rebuilds the sprite's mesh here.
    /// </summary>
    public virtual void Build() { }
    public void ForceBuild() => Build();
    /// <summary>
    /// Gives a one-unit box at the transform's position in this stub, whatever the sprite; tk2d
    /// computes the bounds from the current sprite's definition and scale.
    /// </summary>
    public Bounds GetBounds() => new Bounds(transform.position, Vector3.one);
    public Bounds GetUntrimmedBounds() => GetBounds();
    /// <summary>Puts the current sprite's collection material on the renderer, as each sprite type does.</summary>
    protected virtual void UpdateMaterial()
    {
        var r = GetComponent<MeshRenderer>();
        var def = CurrentSprite;
        if (r != null && def != null && def.materialId >= 0 && def.materialId < Collection.materials.Length)
            r.sharedMaterial = Collection.materials[def.materialId];
    }
}
/// <summary>Keeps the shader keywords and float properties set on the sprite's own material values.</summary>
public class tk2dSprite : tk2dBaseSprite
{
    private readonly HashSet<string> _keywords = new HashSet<string>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    public bool HasKeyword(string keyword) => _keywords.Contains(keyword);
    public void SetFloat(int id, float value) => _floats[id] = value;
    public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
    protected override void UpdateMaterial() => base.UpdateMaterial();
}
public class tk2dSlicedSprite : tk2dBaseSprite { protected override void UpdateMaterial() => base.UpdateMaterial(); }
public class tk2dTiledSprite : tk2dBaseSprite { protected override void UpdateMaterial() => base.UpdateMaterial(); }
public class tk2dClippedSprite : tk2dBaseSprite { protected override void UpdateMaterial() => base.UpdateMaterial(); }

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
    public bool triggerEvent;
    public string eventInfo = "";
}
public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }
    public string name = "";
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public int loopStart;
    public WrapMode wrapMode;
    public bool Empty => frames == null || frames.Length == 0;
    public tk2dSpriteAnimationFrame GetFrame(int index) => frames[index];
}
public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
    public tk2dSpriteAnimationClip GetClipByName(string name) { foreach (var c in clips) if (c.name == name) return c; return null; }
    public int GetClipIdByName(string name) { for (int i = 0; i < clips.Length; i++) if (clips[i].name == name) return i; return -1; }
    public tk2dSpriteAnimationClip GetClipById(int id) => id >= 0 && id < clips.Length ? clips[id] : null;
}

/// <summary>Steps the current clip's frames with Time.deltaTime each Update and sets the sprite.</summary>
public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library { get; set; }
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }
    public tk2dSpriteAnimationClip DefaultClip => Library != null && Library.clips.Length > 0 ? Library.clips[0] : null;
    public int CurrentFrame { get; private set; }
    public float ClipTimeSeconds { get; set; }
    public float ClipFps { get; set; }
    public bool Playing { get; private set; }
    public bool Paused { get; private set; }
    public bool playAutomatically;
    public tk2dBaseSprite Sprite => GetComponent<tk2dBaseSprite>();
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;
    public bool IsPlaying(string name) => Playing && CurrentClip != null && CurrentClip.name == name;
    public bool IsPlaying(tk2dSpriteAnimationClip clip) => Playing && CurrentClip == clip;
    public tk2dSpriteAnimationClip GetClipByName(string name) => Library?.GetClipByName(name);
    public void Play() => Play(CurrentClip ?? DefaultClip);
    public void Play(string name) => Play(GetClipByName(name));
    public void Play(tk2dSpriteAnimationClip clip) => Play(clip, 0f, clip != null ? clip.fps : 0f);
    public void Play(tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps)
    {
        if (clip == null) return;
        CurrentClip = clip; ClipFps = overrideFps > 0 ? overrideFps : clip.fps; ClipTimeSeconds = clipStartTime; Playing = true; Paused = false;
        SetFrame(Math.Min(clip.frames.Length - 1, (int)(clipStartTime * ClipFps)));
    }
    public void PlayFrom(float clipStartTime) => Play(CurrentClip ?? DefaultClip, clipStartTime, 0);
    public void PlayFrom(string name, float clipStartTime) => Play(GetClipByName(name), clipStartTime, 0);
    public void PlayFrom(tk2dSpriteAnimationClip clip, float clipStartTime) => Play(clip, clipStartTime, 0);
    public void PlayFromFrame(int frame) => PlayFromFrame(CurrentClip ?? DefaultClip, frame);
    public void PlayFromFrame(string name, int frame) => PlayFromFrame(GetClipByName(name), frame);
    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame) { if (clip == null) return; Play(clip, 0, 0); SetFrame(frame); }
    public void Stop() { Playing = false; }
    public void Pause() { Paused = true; }
    public void Resume() { Paused = false; }
    public void SetFrame(int currFrame) => SetFrame(currFrame, true);
    /// <summary>
    /// The triggerEvent argument is ignored in this stub and AnimationEventTriggered is never
    /// called; tk2d raises the frame's event when a frame that has one is set with triggerEvent
    /// true.
    /// </summary>
    public void SetFrame(int currFrame, bool triggerEvent)
    {
        if (CurrentClip == null || CurrentClip.Empty) return;
        CurrentFrame = Mathf.Clamp(currFrame, 0, CurrentClip.frames.Length - 1);
        ClipTimeSeconds = ClipFps > 0 ? CurrentFrame / ClipFps : 0;
        var f = CurrentClip.frames[CurrentFrame];
        var s = Sprite;
        if (s != null) s.SetSprite(f.spriteCollection ?? s.Collection, f.spriteId);
    }
    protected void LateUpdate() => UpdateAnimation(Time.deltaTime);
    /// <summary>Advances the clip by deltaTime and sets the frame's sprite.</summary>
    public void UpdateAnimation(float deltaTime)
    {
        if (!Playing || Paused || CurrentClip == null || CurrentClip.Empty) return;
        ClipTimeSeconds += deltaTime;
        int n = CurrentClip.frames.Length, frame = (int)(ClipTimeSeconds * ClipFps);
        // Only Loop wraps here; every other wrap mode, including LoopSection, PingPong and the
        // random modes, stops on the last frame and raises AnimationCompleted, and no frame events
        // fire as frames pass, unlike tk2d, which handles each wrap mode and triggers frame events
        // during playback.
        if (frame >= n)
        {
            if (CurrentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Loop) frame %= n;
            else { frame = n - 1; Playing = false; AnimationCompleted?.Invoke(this, CurrentClip); }
        }
        if (frame != CurrentFrame) { CurrentFrame = frame; var s = Sprite; if (s != null) s.SetSprite(CurrentClip.frames[frame].spriteCollection ?? s.Collection, CurrentClip.frames[frame].spriteId); }
    }
}
public class tk2dCamera : MonoBehaviour
{
    private void OnPreCull() { }
    public static tk2dCamera Instance { get; set; }
    public Camera ScreenCamera => GetComponent<Camera>();
    public float ZoomFactor { get; set; } = 1f;
    /// <summary>The camera whose settings this one inherits; null when it has its own.</summary>
    public tk2dCamera SettingsRoot { get; set; }
    public tk2dCameraSettings CameraSettings { get; } = new tk2dCameraSettings();
}
public class tk2dCameraSettings { public float fieldOfView = 60f; }
/// <summary>A tile map; its tiles are MeshRenderers under renderData.</summary>
public class tk2dTileMap : MonoBehaviour { public GameObject renderData; }
namespace tk2dRuntime.TileMap { public class RenderMeshBuilder { } public class TileMap : MonoBehaviour { } }
