// Stand-in for the game's own assembly (host program, not rebuilt): the game classes that src/
// reads, patches or calls, with only those members. Bodies do the plain thing their names say so
// that Harmony patches on them run and a run can drive them; none of the game's logic is here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance { get; set; }
    public static GameManager UnsafeInstance => instance;
    public bool isPaused { get; set; }
    public PlayerData playerData => PlayerData.instance;
    public class SceneLoadInfo { public string SceneName; public string EntryGateName; public bool IsFirstLevelForPlayer; public bool EntrySkip; }
    public SceneLoad LastSceneLoad { get; set; }
    public static event Action<SceneLoad> SceneTransitionBegan;
    public bool IsInSceneTransition { get; set; }
    /// <summary>Stand-in: loads the scene at once, as the game's transition does at its end.</summary>
    public void ReturnToMainMenuNoSave() { sceneName = "Menu_Title"; UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title"); }
    /// <summary>Stand-in: tells of the transition, loads the scene, raises its activation, and ends the
    /// transition once the game's memory clear (a coroutine) has run in the new scene.</summary>
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        sceneName = info.SceneName;
        var load = LastSceneLoad = new SceneLoad { TargetSceneName = info.SceneName };
        IsInSceneTransition = true;
        SceneTransitionBegan?.Invoke(load);
        UnityEngine.SceneManagement.SceneManager.LoadScene(info.SceneName);
        // SceneManager.LoadScene finishes loading in the next frame rather than within the call,
        // so this stub raises ActivationComplete before the new scene's objects have loaded or
        // woken.
        load.CompleteActivation();
        var runner = new GameObject("SceneLoad").AddComponent<SceneLoadRunner>();
        runner.StartCoroutine(runner.Clear(this, load));
    }
    private sealed class SceneLoadRunner : MonoBehaviour
    {
        public System.Collections.IEnumerator Clear(GameManager game, SceneLoad load)
        {
            yield return SceneLoad.TryClearMemory(false, load.IsUnloadAssetsRequired);
            game.IsInSceneTransition = false;
            Destroy(gameObject);
        }
    }
    public string sceneName { get; set; } = "";
    protected void Awake() { if (instance == null) instance = this; }
    /// <summary>Stand-in only: how many writes reached the save, so a run can see one was made or blocked.</summary>
    public int SaveWrites;
    public void SaveGame(int saveSlot, Action<bool> callback) { SaveWrites++; callback?.Invoke(true); }
    public void SaveGame(Action<bool> callback) => SaveGame(0, callback);
    public void SetStatusRecordInt(string key, int value) { SaveWrites++; }
    public void SaveStatusRecords() { SaveWrites++; }
    public void CreateRestorePoint(string name, bool fromMenu, Action<bool> callback) { SaveWrites++; callback?.Invoke(true); }
    public void SaveGameData(int saveSlot, object data, bool withAutoSave, Action<bool> callback) { SaveWrites++; callback?.Invoke(true); }
}
public class AchievementHandler : MonoBehaviour
{
    public void AwardAchievementToPlayer(string key) { }
    public void QueueAchievement(string key) { }
    public void AwardQueuedAchievements() { }
    public void UpdateAchievementProgress(string key, int value, int max) { }
    public void QueueAchievementProgress(string key, int value, int max) { }
}

public class PlayerData
{
    public string CurrentCrestID = "Hunter";
    public int nailUpgrades;
    private static PlayerData _instance;
    public static PlayerData instance { get => _instance ??= new PlayerData(); set => _instance = value; }
    public static bool HasInstance => _instance != null;
    public bool isInvincible;
    public bool isInventoryOpen;
    public int silk;
    public int SilkSkillCost => 9;
    private readonly Dictionary<string, object> _vars = new Dictionary<string, object>();
    /// <summary>The game's notice that a variable changed; every setter calls it.</summary>
    public void OnUpdatedVariable(string variableName) { }
    public bool GetBool(string name) => _vars.TryGetValue(name, out var v) && v is bool b && b;
    public void SetBool(string boolName, bool value) { _vars[boolName] = value; OnUpdatedVariable(boolName); }
    public int GetInt(string name) => _vars.TryGetValue(name, out var v) && v is int i ? i : 0;
    public void SetInt(string intName, int value) { _vars[intName] = value; OnUpdatedVariable(intName); }
    public void IncrementInt(string intName) => SetInt(intName, GetInt(intName) + 1);
    public void DecrementInt(string intName) => SetInt(intName, GetInt(intName) - 1);
    public string GetString(string name) => _vars.TryGetValue(name, out var v) ? v as string : null;
    public void SetString(string stringName, string value) { _vars[stringName] = value; OnUpdatedVariable(stringName); }
    public float GetFloat(string name) => _vars.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public void SetFloat(string name, float value) { _vars[name] = value; OnUpdatedVariable(name); }
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance { get; set; }
    public static HeroController UnsafeInstance => instance;
    public PlayerData playerData => PlayerData.instance;
    public GlobalEnums.HeroTransitionState transitionState { get; set; }
    public HeroControllerStates cState { get; } = new HeroControllerStates();
    public HeroNailImbuement NailImbuement => GetComponent<HeroNailImbuement>();
    public Rigidbody2D Body => GetComponent<Rigidbody2D>();
    public SpriteRenderer vignette;
    public void ResetVelocity() { var b = Body; if (b != null) b.linearVelocity = Vector2.zero; }
    protected void Awake() { if (instance == null) instance = this; }
}
public class HeroControllerStates { public bool dead, hazardDeath, hazardRespawning; }

public class InputHandler : MonoBehaviour
{
    public static InputHandler UnsafeInstance { get; set; }
    public static InputHandler Instance => UnsafeInstance;
    public HeroActions inputActions { get; set; } = new HeroActions();
    protected void Awake() { if (UnsafeInstance == null) UnsafeInstance = this; }
    public void SetCursorVisible(bool value) { Cursor.visible = value; }
}

public class HeroActions : InControl.PlayerActionSet
{
    public InControl.PlayerAction Attack;
    public InControl.PlayerAction Cast;
    public InControl.PlayerAction Dash;
    public InControl.PlayerAction Down;
    public InControl.PlayerAction DreamNail;
    public InControl.PlayerAction Jump;
    public InControl.PlayerAction Left;
    public InControl.PlayerAction MenuSubmit;
    public InControl.PlayerAction OpenInventory;
    public InControl.PlayerAction OpenInventoryJournal;
    public InControl.PlayerAction OpenInventoryMap;
    public InControl.PlayerAction OpenInventoryQuests;
    public InControl.PlayerAction OpenInventoryTools;
    public InControl.PlayerAction PaneLeft;
    public InControl.PlayerAction PaneRight;
    public InControl.PlayerAction Pause;
    public InControl.PlayerAction QuickCast;
    public InControl.PlayerAction QuickMap;
    public InControl.PlayerAction Right;
    public InControl.PlayerAction SuperDash;
    public InControl.PlayerAction Taunt;
    public InControl.PlayerAction Up;
    public HeroActions()
    {
        Attack = CreatePlayerAction("Attack");
        Cast = CreatePlayerAction("Cast");
        Dash = CreatePlayerAction("Dash");
        Down = CreatePlayerAction("Down");
        DreamNail = CreatePlayerAction("DreamNail");
        Jump = CreatePlayerAction("Jump");
        Left = CreatePlayerAction("Left");
        MenuSubmit = CreatePlayerAction("MenuSubmit");
        OpenInventory = CreatePlayerAction("OpenInventory");
        OpenInventoryJournal = CreatePlayerAction("OpenInventoryJournal");
        OpenInventoryMap = CreatePlayerAction("OpenInventoryMap");
        OpenInventoryQuests = CreatePlayerAction("OpenInventoryQuests");
        OpenInventoryTools = CreatePlayerAction("OpenInventoryTools");
        PaneLeft = CreatePlayerAction("PaneLeft");
        PaneRight = CreatePlayerAction("PaneRight");
        Pause = CreatePlayerAction("Pause");
        QuickCast = CreatePlayerAction("QuickCast");
        QuickMap = CreatePlayerAction("QuickMap");
        Right = CreatePlayerAction("Right");
        SuperDash = CreatePlayerAction("SuperDash");
        Taunt = CreatePlayerAction("Taunt");
        Up = CreatePlayerAction("Up");
    }
}

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance { get; set; }
    public static GameCameras SilentInstance => instance;
    public SceneColorManager sceneColorManager { get; set; }
    public CameraController cameraController { get; set; }
    public CameraTarget cameraTarget { get; set; }
    public PlayMakerFSM hudCanvasSlideOut { get; set; }
    public bool IsHudVisible { get; private set; } = true;
    public void HUDOut() => IsHudVisible = false;
    public void HUDIn() => IsHudVisible = true;
    public Camera mainCamera { get; set; }
    public Camera hudCamera { get; set; }
    public tk2dCamera tk2dCam { get; set; }
    public bool IsInCinematic { get; set; }
    protected void Awake() { if (instance == null) instance = this; }
}
public class SceneColorManager : MonoBehaviour { }
public class CameraController : MonoBehaviour
{
    public enum CameraMode { FROZEN, FOLLOWING, LOCKED, PANNING, FADEOUT, FADEIN, PREVIOUS }
    public CameraMode mode { get; set; }
    public bool AllowExitingSceneBounds { get; private set; }
    public void SetAllowExitingSceneBounds(bool allow) => AllowExitingSceneBounds = allow;
    /// <summary>Moves the camera straight to a point, keeping its depth.</summary>
    public void SnapTo(float x, float y) => transform.position = new Vector3(x, y, transform.position.z);
}

/// <summary>Stand-in for the game's camera aspect keeper: the field of view it gives the main camera.</summary>
public class ForceCameraAspect : MonoBehaviour { public static float CurrentMainCamFov { get; set; } = 60f; }

/// <summary>Stand-in for the game's camera target: the point the camera controller follows, and how.</summary>
public class CameraTarget : MonoBehaviour
{
    public enum TargetMode { FOLLOW_HERO, LOCK_ZONE, BOSS, FREE }
    public TargetMode mode;
    public CameraController cameraCtrl;
    public bool IsFreeModeManual { get; set; }
    public HeroController hero_ctrl;
    public void EndFreeMode() { IsFreeModeManual = false; if (mode == TargetMode.FREE) mode = TargetMode.FOLLOW_HERO; }
    /// <summary>Puts the target on the hero, where a room's camera starts.</summary>
    public void PositionToStart() { if (hero_ctrl != null) transform.position = hero_ctrl.transform.position; }
}

public class DialogueBox : MonoBehaviour
{
    public struct DialogueLine { public string Text; public bool IsPlayer; public string Event; }
    public static List<DialogueLine> ParseTextForDialogueLines(string text)
    {
        var r = new List<DialogueLine>();
        foreach (var l in (text ?? "").Split(new[] { "<page>" }, StringSplitOptions.None)) r.Add(new DialogueLine { Text = l });
        return r;
    }
}
public class ChangeFontByLanguage : MonoBehaviour
{
    public TMProOld.TMP_FontAsset defaultFont, fontJA, fontRU, fontZH, fontZH_TW, fontKO;
    public void SetFont() { }
}
public class CollectableRelic : ScriptableObject { public AudioClip gramaphoneClip; }
public class CollectionGramaphone : MonoBehaviour { public void Play(CollectableRelic playingRelicAudio) { } }
public class AudioSourceMovingClips : MonoBehaviour
{
    [Serializable] public class ClipInfo { public AudioClip AudioClip; }
    public ClipInfo[] clips = new ClipInfo[0];
    protected void LateUpdate() { }
}
public class AtmosCue : ScriptableObject
{
    [Serializable] public class AtmosChannelInfo { public AudioClip clip; public AudioClip Clip => clip; }
    public AtmosChannelInfo[] channelInfos = new AtmosChannelInfo[0];
    public AtmosChannelInfo GetChannelInfo(AtmosChannels channel) => (int)channel < channelInfos.Length ? channelInfos[(int)channel] : null;
}
public enum AtmosChannels { Layer1, Layer2, Layer3, Layer4 }
public enum MusicChannels { Main, MainAlt, Action, Extra }
public class MusicCue : ScriptableObject
{
    [Serializable] public class MusicChannelInfo { public AudioClip clip; public AudioClip Clip => clip; }
    public MusicChannelInfo[] channelInfos = new MusicChannelInfo[0];
    public MusicChannelInfo GetChannelInfo(MusicChannels channel) => (int)channel < channelInfos.Length ? channelInfos[(int)channel] : null;
}
public class AudioManager : MonoBehaviour { public void BeginApplyAtmosCue(AtmosCue atmosCue, float transitionTime) { } }
public class OverrideNeedolinLoop : MonoBehaviour
{
    private static OverrideNeedolinLoop _current;
    public static bool IsOverridden => _current != null;
    public AudioClip NeedolinClip { get; set; }
    public static void StartSyncedAudio(AudioSource source, AudioClip clip) { source.clip = clip; source.Play(); }
}
public class StagTravel : MonoBehaviour
{
    public CinematicVideoReference normalVideo, normalVideo30FPS, childrenVideo, childrenVideo30FPS;
    public CinematicVideoReference GetVideoReference() => normalVideo;
}
public class CinematicVideoReference : ScriptableObject { public string VideoFileName; }
public class ToolItem : ScriptableObject
{
    public float poisonHueShift;
    public float PoisonHueShift { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => poisonHueShift; }
}
public class TextMeshProFontFallback : MonoBehaviour { public TMProOld.TMP_FontAsset font;  protected void OnChangedLanguage(TeamCherry.Localization.LanguageCode code) { } }
public class SceneLoad
{
    public string TargetSceneName;
    public bool IsUnloadAssetsRequired { get; set; }
    public bool IsGarbageCollectRequired { get; set; }
    public event Action ActivationComplete;
    /// <summary>Stand-in only: the game raising ActivationComplete once the room's objects are active.</summary>
    public void CompleteActivation() => ActivationComplete?.Invoke();
    public static bool IsClearMemoryRequired() => false;
    public static System.Collections.IEnumerator TryClearMemory(bool revertGlobalPool, bool unloadUnused) { yield break; }
}
public class NailImbuementConfig : ScriptableObject { public Color NailTintColor = Color.white; public Color ExtraSlashTintColor = Color.white; }
public enum NailElements { None, Fire, Poison }
public class HeroNailImbuement : MonoBehaviour
{
    public NailImbuementConfig[] nailConfigs = new NailImbuementConfig[0];
    public NailElements CurrentElement { get; set; }
    public NailElements GetCurrentElement(bool includeFake) => CurrentElement;
    public NailImbuementConfig GetConfig(NailElements element) => (int)element < nailConfigs.Length ? nailConfigs[(int)element] : null;
}
public class HeroAnimationController : MonoBehaviour { public tk2dSpriteAnimation windyAnimLib; }
public enum AudioTableType { Other, Player }
public class RandomAudioClipTable : ScriptableObject
{
    [Serializable] public class ProbabilityAudioClip { public AudioClip Clip; public float Probability = 1f; }
    public ProbabilityAudioClip[] clips = new ProbabilityAudioClip[0];
    public AudioTableType type;
}
public class SceneAdditiveLoadConditional : MonoBehaviour
{
    private static List<SceneAdditiveLoadConditional> _additiveSceneLoads = new List<SceneAdditiveLoadConditional>();
    public string SceneNameToLoad = "";
    protected void Awake() { _additiveSceneLoads.Add(this); }
    /// <summary>Unloads the additive scenes of the loaders in the given scene; reads each loader's scene.</summary>
    public static void Unload(string sceneName, bool force)
    {
        foreach (var c in _additiveSceneLoads.ToArray())
            if (c.gameObject.scene.name == sceneName || force) UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(c.SceneNameToLoad);
    }
}
public class HeroExtraNailSlash : MonoBehaviour
{
    protected SpriteRenderer[] tintSprites;
    protected tk2dSprite[] tintTk2dSprites;
    protected void OnEnable() { }
}
public class NailAttackBase : MonoBehaviour
{
    protected HeroController hc;
    protected tk2dSprite slashSprite;
    protected virtual void OnSlashStarting() { }
}
public class InventoryPaneFollowAudio : MonoBehaviour { public void FadeTo(AudioClip newClip) { } }
public class InventoryToolCrestSlot : MonoBehaviour { public void UpdateSlotDisplay(bool isOn) { } }
public class LightBlurredBackground : MonoBehaviour { protected void OnCameraFovChanged(float fov) { } }
public class MenuStyleUnlock : MonoBehaviour { public void Unlock() { } }
public class PoisonTintBase : MonoBehaviour
{
    public static readonly int HueShiftPropId = Shader.PropertyToID("_HueShift");
    [SerializeField] protected bool doHueShift = true;
    public float LastHueShift { get; private set; }
    public ToolItem Tool;
    public void UpdatePoison() { SetFloat(HueShiftPropId, Tool != null ? Tool.PoisonHueShift : 0f); }
    public virtual void SetFloat(int propId, float value) { if (propId == HueShiftPropId && doHueShift) LastHueShift = value; }
}
public class PoisonTintSpriteRenderer : PoisonTintBase { public override void SetFloat(int propId, float value) => base.SetFloat(propId, value); }
public class PoisonTintTk2dSprite : PoisonTintBase { public override void SetFloat(int propId, float value) => base.SetFloat(propId, value); }
public class ToolHudIcon : MonoBehaviour { public void UpdateDisplayInstant() { } }
public class SplineRunner : MonoBehaviour { public void PlayLoop(AudioClip clip) { } }
public static class GlobalSettings
{
    public class Audio : ScriptableObject { public static AudioSource DefaultUIAudioSourcePrefab { get; set; } }
    public class Gameplay : ScriptableObject
    {
        public static Color PoisonPouchTintColour => new Color(0.6f, 0.2f, 0.9f);
        public static Color PoisonPouchHeroTintColour => new Color(0.6f, 0.2f, 0.9f);
    }
}
public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.FsmTransition[] FsmGlobalTransitions { get; set; } = new HutongGames.PlayMaker.FsmTransition[0];
    public static void BroadcastEvent(string fsmEventName) { }
    public string FsmName { get; set; } = "";
    public void SendEvent(string eventName) { }
}

namespace GlobalEnums
{
    public enum HeroTransitionState { WAITING_TO_TRANSITION, EXITING_SCENE, WAITING_TO_ENTER_LEVEL, ENTERING_SCENE, DROPPING_DOWN }
    public enum MapZone { NONE, TOWN, CLOVER }
}
namespace HutongGames.PlayMaker
{
    public class Fsm { public string Name { get; set; } = ""; }
    public class FsmTransition { public string EventName { get; set; } = ""; }
    public abstract class FsmStateAction { public Fsm Fsm { get; set; } public virtual void OnEnter() { } }
}
namespace UnityStandardAssets.ImageEffects
{
    public class ColorCorrectionCurves : MonoBehaviour
    {
        public float saturation = 1f;
        public AnimationCurve redChannel, greenChannel, blueChannel;
        public int Updates { get; private set; }
        public void UpdateParameters() => Updates++;
        public void UpdateMaterial() { }
    }
    public class ColorCorrectionCurvesAnimator : MonoBehaviour
    {
        public ColorCorrectionCurves curves;
        public global::CinematicPlayer getDurationFromCinematic;
        protected void DoPlay() { }
    }
}
namespace TeamCherry.Localization
{
    public enum LanguageCode { EN, DE, ES, FR, IT, JA, KO, PT, RU, ZH }
    public static class Language
    {
        private static LanguageCode _current = LanguageCode.EN;
        private static readonly Dictionary<string, Dictionary<string, string>> Sheets = new Dictionary<string, Dictionary<string, string>>();
        public static LanguageCode CurrentLanguage() => _current;
        public static void SwitchLanguage(LanguageCode code) { _current = code; }
        public static void SwitchLanguage(string code) { if (Enum.TryParse(code, true, out LanguageCode c)) _current = c; }
        public static string[] GetLanguages() => Enum.GetNames(typeof(LanguageCode));
        public static string[] GetSheets() => new List<string>(Sheets.Keys).ToArray();
        public static IEnumerable<string> GetKeys(string sheet) => Sheets.TryGetValue(sheet, out var s) ? s.Keys : (IEnumerable<string>)new string[0];
        public static bool Has(string key, string sheet) => Sheets.TryGetValue(sheet, out var s) && s.ContainsKey(key);
        public static string Get(string key, string sheet) => Sheets.TryGetValue(sheet, out var s) && s.TryGetValue(key, out var v) ? v : "#!#" + key + "#!#";
        /// <summary>Stand-in only: the game loads its sheets itself; a run puts a string in one.</summary>
        public static void Set(string sheet, string key, string value) { if (!Sheets.TryGetValue(sheet, out var s)) Sheets[sheet] = s = new Dictionary<string, string>(); s[key] = value; }
    }
    public static class StringExtensions { public static string UnescapeXml(this string s) => System.Net.WebUtility.HtmlDecode(s ?? ""); }
}
namespace TeamCherry.NestedFadeGroup { public class NestedFadeGroupBase : MonoBehaviour { public float AlphaSelf { get; set; } = 1f; } }
namespace TeamCherry.Cinematics { public class CinematicPlayer : MonoBehaviour { } }
namespace TeamCherry.SharedUtils
{
    public static class Encryption { public static string Decrypt(string encryptedString) => encryptedString; }
}

public static class CheatManager
{
    public enum InvincibilityStates { Off, TestInvincible, FullInvincible, PreventDeath }
    public static InvincibilityStates Invincibility { get; set; }
}
public static class HudCanvas { public static bool IsVisible { get; set; } = true; }
public class BindOrbHudFrame : MonoBehaviour
{
    private object currentFrameCrest;
    private Component reaperModeEffect;
}
public class SilkChunk : MonoBehaviour { }
public class SilkSpool : MonoBehaviour
{
    public static SilkSpool Instance { get; set; }
    private bool hasDrawnSpool;
    private List<SilkChunk> silkChunks = new List<SilkChunk>();
    private SilkChunk partsChunk;
    private bool wasUsingChunk;
}
public class TransitionPoint : MonoBehaviour
{
    public static List<TransitionPoint> TransitionPoints { get; } = new List<TransitionPoint>();
    protected void Awake() { TransitionPoints.Add(this); }
    protected void OnDestroy() { TransitionPoints.Remove(this); }
}
public static class ObjectPoolExtensions
{
    public static void Recycle(this GameObject obj) { if (obj != null) obj.SetActive(false); }
}

/// <summary>The game's cinematic player: Play starts the referenced clip on the video player beside it.</summary>
public class CinematicPlayer : MonoBehaviour
{
    public CinematicVideoReference videoClip;
    public void Play()
    {
        var player = GetComponent<UnityEngine.Video.VideoPlayer>();
        if (player == null) player = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
        player.source = UnityEngine.Video.VideoSource.VideoClip;
        player.clip = new UnityEngine.Video.VideoClip { name = videoClip != null ? videoClip.VideoFileName : "" };
        player.Play();
    }
}
public class UIManager : MonoBehaviour
{
    public static UIManager instance { get; set; }
    public HollowKnightInputModule inputModule { get; set; }
}
public class HollowKnightInputModule : UnityEngine.EventSystems.BaseInputModule { public bool allowMouseInput { get; set; } }
/// <summary>The game's collector of the managed heap: a collect here is a plain GC.Collect.</summary>
public static class GCManager { public static void Collect() => GC.Collect(); }
public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    public static T UnsafeInstance { get; set; }
}
public enum CurrencyType { Money, Shard }
public class CurrencyManager : ManagerSingleton<CurrencyManager>
{
    public static int GetCurrencyAmount(CurrencyType type) => PlayerData.instance.GetInt(type == CurrencyType.Money ? "geo" : "ShellShards");
    public static void TakeCurrency(int amount, CurrencyType type, bool showCounter)
    {
        string key = type == CurrencyType.Money ? "geo" : "ShellShards";
        PlayerData.instance.SetInt(key, PlayerData.instance.GetInt(key) - amount);
    }
}
public static class CurrencyCounter { public static int Fails { get; private set; } public static void ReportFail(CurrencyType type) => Fails++; }

/// <summary>Stand-in for the game's room masks: the alpha a tester can force on every masker, and the refresh that applies it.</summary>
public class MaskerBase : MonoBehaviour
{
    public static bool UseTestingAlphaInPlayMode { get; set; }
    public static float EditorTestingAlpha { get; set; } = 1f;
    public float Alpha { get; private set; } = 1f;
    public static void RefreshAll() { foreach (var m in FindObjectsOfType<MaskerBase>()) m.Alpha = UseTestingAlphaInPlayMode ? EditorTestingAlpha : 1f; }
}
public class MaskerBlackout : MaskerBase { }
public class OverMaskerBase : MaskerBase { }

/// <summary>Stand-in for the game's background blur planes: a registry of them, told when it changes.</summary>
public class BlurPlane : MonoBehaviour
{
    private static readonly List<BlurPlane> _planes = new List<BlurPlane>();
    public static event Action BlurPlanesChanged;
    public static int BlurPlaneCount => _planes.Count;
    public static BlurPlane GetBlurPlane(int i) => _planes[i];
    public bool Visible { get; private set; } = true;
    public void SetPlaneVisibility(bool visible) => Visible = visible;
    protected void OnEnable() { _planes.Add(this); BlurPlanesChanged?.Invoke(); }
    protected void OnDisable() { _planes.Remove(this); BlurPlanesChanged?.Invoke(); }
}

/// <summary>Stand-in for the game camera's screen blur and its global settings.</summary>
public class CameraBlurPlane : MonoBehaviour
{
    public static float Spacing { get; set; }
    public static float Vibrancy { get; set; }
    public static float MaskLerp { get; set; }
    public static float MaskScale { get; set; } = 1f;
}
