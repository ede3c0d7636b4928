/*
 * Adds a hold-to-pay gate to a KitButton: while the toll is on, a plain click does nothing, and
 * the player must hold the left mouse button for HoldSeconds before Price rosaries are taken from
 * the Silksong save and the wrapped action runs. Attach wires the component in, and Build adds a
 * fill bar under the button's row and a price tag at its top-right corner. Pointer and focus
 * events start and cancel the hold, while Update advances it and also drives the success flash,
 * the denial shake and tint, and the tip hint. Full checks the balance again and pays only if the
 * action returns true. The coin sprite, the sound clips and the audio source are found or made
 * once and kept in static fields shared by every instance.
 */
using System;
using System.Runtime.CompilerServices;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Stitchwork.GUI;

/// <summary>
/// Must be added through Attach, which sets _button and _action before Build runs; the other
/// members assume both are set.
/// </summary>
public sealed class RosaryToll : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    public const int Price = 25;
    public const float HoldSeconds = 1.2f;

    private const string CoinName = "HUD_coin_shop";
    private const string HoldClipName = "ui_rosary_count_down_or_up_loop";
    private const string FullClipName = "ui_button_confirm";
    private const string FailClipName = "ui_failure_sound";
    private const float BackSeconds = 0.16f;
    private const float FlashSeconds = 0.42f;
    private const float ShakeSeconds = 0.36f;

    /// <summary>
    /// FindClips keeps only the first three names, by index 0, 1 and 2; the other names only appear
    /// in the logged report.
    /// </summary>
    private static readonly string[] ClipCandidates = [HoldClipName, FullClipName, FailClipName,
        "rosary_dish_hit_1", "rosary_dish_hit_2", "toll_booth_insert_coins", "toll_bench_open"];
    /// <summary>
    /// One curve used for the bar's retreat, the flash fade and each leg of the shake.
    /// </summary>
    private static readonly KitEase EaseOut = new(0f, 0f, 0.58f, 1f);

    private static readonly Color FillFrom = Rgba(200, 112, 96, 0.35f);
    private static readonly Color FillTo = Rgba(240, 160, 130, 0.6f);
    private static readonly Color FillEdge = Rgba(255, 222, 200, 0.95f);
    private static readonly Color FlashColor = Rgba(255, 222, 200, 0.75f);
    private static readonly Color TagEdge = Rgba(90, 64, 56, 1f);
    private static readonly Color TagText = Rgba(235, 205, 190, 1f);
    /// <summary>
    /// Shake offsets for TagHome, in the same units as its other values; Shake moves through the
    /// five gaps between the six entries over ShakeSeconds.
    /// </summary>
    private static readonly float[] ShakeX = [0f, -3f, 3f, -2f, 1f, 0f];

    private KitButton _button;
    private Func<bool> _action;
    private KitTip _tip;
    private GameObject _tagGo;
    private RectTransform _fillRt;
    private RectTransform _edgeRt;
    private RectTransform _tagRt;
    private RectTransform _countRt;
    private CanvasGroup _fillGroup;
    private KitVerticalGradient _ramp;
    private Image _tagBorder;
    private Image _coin;
    private Text _count;
    private KitValue _back;
    private KitValue _flash;

    private bool _shown;
    private bool _holding;
    /// <summary>
    /// A value of -1 means no timer is pending; _shakeAt and _toneEnd use the same convention.
    /// </summary>
    private float _flashEnd = -1f;
    private float _heldAt;
    /// <summary>
    /// The last clamped fill fraction; Cancel and Full start the retreat tween from it, so the bar
    /// shrinks from where it was.
    /// </summary>
    private float _frac;
    private float _shakeAt = -1f;
    private float _toneEnd = -1f;
    /// <summary>
    /// Starts at -1 so the first SetCount call always writes the text.
    /// </summary>
    private int _shownCount = -1;

    /// <summary>
    /// Shared by all bars and rebuilt when Loc.Generation moves; the -1 forces a build on first
    /// use.
    /// </summary>
    private static KitHint[] _hints;
    private static int _hintsGen = -1;

    /// <summary>
    /// The replaced Click runs the action only while the toll is off. While it is on, the action
    /// runs only from Full after a completed hold.
    /// </summary>
    public static void Attach(KitButton button, Func<bool> action)
    {
        button.Click = () => { if (!On) action(); };
        var bar = button.gameObject.AddComponent<RosaryToll>();
        bar._button = button;
        bar._action = action;
        bar.Build();
    }

    /// <summary>
    /// Always false under Hollow Knight. In April1 mode it is true only on 1 April by local time.
    /// Update reads it every frame, so a config change or the date turning over shows or hides the
    /// tag.
    /// </summary>
    public static bool On =>
        !GameBridge.IsHK1
        && (Plugin.Config.RosaryToll == RosaryTollMode.Always
            || (Plugin.Config.RosaryToll == RosaryTollMode.April1 && IsApril1));
    public static bool IsApril1 { get { var now = DateTime.Now; return now.Month == 4 && now.Day == 1; } }

    private void Build()
    {
        var fillGo = new GameObject("TollFill", typeof(RectTransform));
        fillGo.transform.SetParent(transform, false);
        var row = transform.Find("Row");
        if (row != null)
        {
            // Taking Row's sibling index puts the fill before Row, so it draws beneath the row's
            // content; without a Row the fill stays the last child.
            fillGo.transform.SetSiblingIndex(row.GetSiblingIndex());
        }

        // anchorMin is zero and the pivot is at the left, so SetFill only has to move anchorMax.x
        // for the bar to grow rightward.
        _fillRt = (RectTransform)fillGo.transform;
        _fillRt.anchorMin = Vector2.zero;
        _fillRt.pivot = new Vector2(0f, 0.5f);
        _fillGroup = fillGo.AddComponent<CanvasGroup>();
        _fillGroup.blocksRaycasts = false;
        var fillImg = fillGo.AddComponent<Image>();
        fillImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(12f));
        fillImg.type = Image.Type.Sliced;
        fillImg.raycastTarget = false;
        _ramp = fillGo.AddComponent<KitVerticalGradient>();
        _ramp.SetHorizontal(FillFrom, FillTo);

        // A bright strip pinned to the fill's right side; SetFill sets its width.
        var edge = KitParts.Layer(_fillRt, "Edge", null, FillEdge);
        _edgeRt = edge.rectTransform;
        _edgeRt.anchorMin = new Vector2(1f, 0f);
        _edgeRt.anchorMax = Vector2.one;
        _edgeRt.pivot = new Vector2(1f, 0.5f);

        _tagGo = new GameObject("TollTag", typeof(RectTransform));
        _tagGo.transform.SetParent(transform, false);
        _tagRt = (RectTransform)_tagGo.transform;
        // Pivot and anchors sit at the button's top-right corner, and TagHome's positive offsets
        // push the tag out past that corner.
        _tagRt.pivot = _tagRt.anchorMin = _tagRt.anchorMax = Vector2.one;
        _tagRt.anchoredPosition = TagHome(0f);
        var shadow = KitParts.Layer(_tagRt, "Shadow", KitSprites.SoftShadow(FabricUI.SI(10f), FabricUI.SI(4f)),
            new Color(0f, 0f, 0f, 0.5f));
        FabricUI.SetStretch(shadow.rectTransform, -FabricUI.S(4f), -FabricUI.S(4f),
            -FabricUI.S(2f), -FabricUI.S(6f));
        KitParts.Layer(_tagRt, "Plate",
            FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f)), GUIHelper.ColSurface);
        _tagBorder = KitParts.Layer(_tagRt, "Border",
            FabricUI.CreateBorderSprite(FabricUI.SI(10f), Mathf.Max(1, FabricUI.SI(1f)), FabricUI.SI(24f)), TagEdge);

        _count = FabricUI.CreateText(_tagRt, "Count", Price.ToString(), 12, TagText, TextAnchor.MiddleRight)
            .GetComponent<Text>();
        _count.fontStyle = FontStyle.Bold;
        _countRt = _count.rectTransform;
        _countRt.anchorMin = Vector2.zero;
        _countRt.anchorMax = Vector2.one;

        _coin = KitParts.Layer(_tagRt, "Rosary", null, Color.white);
        _coin.type = Image.Type.Simple;
        _coin.preserveAspect = true;
        var coinRt = _coin.rectTransform;
        coinRt.pivot = coinRt.anchorMin = coinRt.anchorMax = new Vector2(1f, 0.5f);
        coinRt.sizeDelta = new Vector2(FabricUI.S(16f), FabricUI.S(16f));
        coinRt.anchoredPosition = new Vector2(-FabricUI.S(3f), 0f);

        // Tweens the fill back to zero after a release. It ignores updates while a new hold runs,
        // so an old tween cannot overwrite the live fill. The null check skips calls that arrive
        // after the component is destroyed.
        _back = new KitValue(0f, v =>
        {
            if (this != null && !_holding)
            {
                SetFill(v);
            }
        });
        // Drives the fill's alpha and rests at 1; only the success flash fades it.
        _flash = new KitValue(1f, a =>
        {
            if (this != null)
            {
                _fillGroup.alpha = a;
            }
        });
        Show(On);
    }

    private static Color Rgba(int r, int g, int b, float a) => new(r / 255f, g / 255f, b / 255f, a);

    /// <summary>
    /// Before Build, _tagGo is null, so this does nothing until the bar exists and is shown.
    /// </summary>
    private void OnEnable()
    {
        if (_tagGo != null && _shown)
        {
            BindCoin();
        }
    }

    private void Update()
    {
        var on = On;
        if (on != _shown)
        {
            Show(on);
        }
        if (!on)
        {
            return;
        }

        var now = Time.unscaledTime;
        if (_holding)
        {
            // Silksong delivers no mouse-up when the button closes under it.
            if (!Input.GetMouseButton(0) || !_button.Interactable)
            {
                Cancel();
            }
            else
            {
                // Full clears _holding, so reaching 1 completes the hold only once.
                var frac = (now - _heldAt) / HoldSeconds;
                if (frac >= 1f)
                {
                    Full(now);
                }
                else
                {
                    SetFill(frac);
                    // Example: after 0.6 s, frac is 0.5, and the tag shows 25 - floor(12.5) = 13.
                    SetCount(Price - Mathf.FloorToInt(Price * frac));
                }
            }
        }

        if (_flashEnd >= 0f && now >= _flashEnd)
        {
            EndFlash();
        }

        if (_shakeAt >= 0f)
        {
            Shake(now);
        }
        if (_toneEnd >= 0f && now >= _toneEnd)
        {
            Tone(false);
        }

        // BindCoin hides the coin when no sprite is found, so this catches a bound sprite that has
        // since been destroyed and looks it up again.
        if (_coin.gameObject.activeSelf && _coin.sprite == null)
        {
            BindCoin();
        }

        KeepHint();
    }

    /// <summary>
    /// Hiding also stops any hold and flash, and it clears the tip's hints only if they are this
    /// bar's own, leaving any other hints in place.
    /// </summary>
    private void Show(bool on)
    {
        _shown = on;
        if (!on)
        {
            Cancel();
            EndFlash();
            if (_tip != null && _tip.Hints == _hints)
            {
                _tip.Hints = null;
            }
        }
        _tagGo.SetActive(on);
        if (on)
        {
            BindCoin(); // The sprite is probably not loaded when the panel is first built.
        }
    }

    public void OnPointerDown(PointerEventData e)
    {
        // Presses are ignored during a running hold, from other mouse buttons, or while the button
        // is not interactable.
        if (e.button != PointerEventData.InputButton.Left || _holding || !_button.Interactable || !On)
        {
            return;
        }
        // Settles any retreat or flash first, so the new hold starts from an empty, fully opaque
        // bar.
        _back.Snap(0f);
        EndFlash();
        var have = Rosaries();
        // With no save loaded, Rosaries returns -1, which is below Price, so that case is denied
        // as well.
        if (have < Price)
        {
            Deny(have);
            return;
        }
        _holding = true;
        _heldAt = Time.unscaledTime;
        PlayHold();
    }

    // A silent press reads as a press that did not register: say so, and log why.
    private void Deny(int had)
    {
        // The danger tint lasts ShakeSeconds even under reduced motion, where only the shake is
        // skipped; Update calls Tone(false) at _toneEnd.
        var now = Time.unscaledTime;
        Tone(true);
        _toneEnd = now + ShakeSeconds;
        if (!KitTween.ReducedMotion)
        {
            _shakeAt = now;
        }
        ReportFail();
        PlayFail();
        Plugin.Logger.LogInfo(had < 0
            ? "[RosaryToll] Denied: no save is loaded."
            : $"[RosaryToll] Denied: the save has {had} rosaries.");
    }

    public void OnPointerUp(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left)
        {
            Cancel();
        }
    }

    /// <summary>
    /// Leaving the button aborts the hold. Cancel does nothing when no hold is running.
    /// </summary>
    public void OnPointerExit(PointerEventData e) => Cancel();

    /// <summary>
    /// Losing focus cancels the hold, since the mouse-up may then go to another window.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {
        if (!focus)
        {
            Cancel();
        }
    }

    private void OnDisable()
    {
        if (_tagGo == null)
        {
            return; // Not built yet, or already torn down.
        }
        // Also empties the bar and ends the flash, so a reopened panel starts at rest.
        Cancel();
        _back.Snap(0f);
        EndFlash();
    }

    /// <summary>
    /// Stops the loop sound, restores the tag's tone and price, and tweens the fill from its
    /// current fraction to zero over BackSeconds.
    /// </summary>
    private void Cancel()
    {
        if (!_holding)
        {
            return;
        }
        _holding = false;
        StopHold();
        Tone(false);
        SetCount(Price);
        _back.Snap(_frac);
        _back.To(0f, BackSeconds, EaseOut);
    }

    /// <summary>
    /// The balance is read again because it can change during the hold. The action runs before Pay,
    /// so nothing is taken when the action returns false. Both failure paths shrink the bar the
    /// same way Cancel does.
    /// </summary>
    private void Full(float now)
    {
        _holding = false;
        StopHold();
        var take = Rosaries();
        if (take < Price)
        {
            SetCount(Price);
            _back.Snap(_frac);
            _back.To(0f, BackSeconds, EaseOut);
            Deny(take);
            return;
        }
        if (!_action())
        {
            SetCount(Price);
            _back.Snap(_frac);
            _back.To(0f, BackSeconds, EaseOut);
            Plugin.Logger.LogInfo($"[RosaryToll] The edit did not open: no rosaries taken (the save has {take}).");
            return;
        }
        PlayFull();
        Pay();
        Plugin.Logger.LogInfo($"[RosaryToll] Paid {Price} rosaries (the save had {take}).");
        SetCount(0);
        SetFill(1f);
        // For the flash, the ramp becomes one flat colour while the fill fades out over
        // FlashSeconds; EndFlash, run by Update at _flashEnd, restores the ramp.
        _ramp.SetHorizontal(FlashColor, FlashColor);
        _flash.Snap(1f);
        _flash.To(0f, FlashSeconds, EaseOut);
        _flashEnd = now + FlashSeconds;
    }

    /// <summary>
    /// Called again at the next press or when the bar is hidden or disabled; repeating it leaves
    /// the same rest state.
    /// </summary>
    private void EndFlash()
    {
        _flashEnd = -1f;
        _flash.Snap(1f);
        _ramp.SetHorizontal(FillFrom, FillTo);
        if (!_holding)
        {
            SetFill(0f);
        }
        SetCount(Price);
    }

    /// <summary>
    /// The right offset cancels the pad on both sides, so the width is frac × (W - 2·pad). For
    /// example, with W = 100, pad = 1 and frac = 0.5, the fill is 49 wide.
    /// </summary>
    private void SetFill(float frac)
    {
        _frac = Mathf.Clamp01(frac);
        var pad = FabricUI.S(1f);
        _fillRt.anchorMax = new Vector2(_frac, 1f);
        _fillRt.offsetMin = new Vector2(pad, pad);
        _fillRt.offsetMax = new Vector2(pad * (1f - 2f * _frac), -pad);
        // The edge rides the front of the fill at small sizes, holds still once there is room.
        var width = Mathf.Max(0f, _fillRt.rect.width);
        _edgeRt.offsetMin = new Vector2(-Mathf.Min(FabricUI.S(2f), width), pad);
        _edgeRt.offsetMax = new Vector2(0f, -pad);
    }

    /// <summary>
    /// Skips identical values, so the text is not rebuilt every frame of a hold.
    /// </summary>
    private void SetCount(int n)
    {
        if (n == _shownCount)
        {
            return;
        }
        _shownCount = n;
        _count.text = n.ToString();
    }

    /// <summary>
    /// Setting danger only recolours the tag; the caller arms the timers. Resetting clears the
    /// shake and tone timers and puts the tag back home.
    /// </summary>
    private void Tone(bool danger)
    {
        _count.color = danger ? GUIHelper.ColDangerText : TagText;
        _tagBorder.color = danger ? GUIHelper.ColDanger : TagEdge;
        if (danger)
        {
            return;
        }
        _shakeAt = -1f;
        _toneEnd = -1f;
        _tagRt.anchoredPosition = TagHome(0f);
    }

    private void Shake(float now)
    {
        // Example: at t = 0.5, at = 2.5, so leg 2 eases halfway from 3 to -2. The Min keeps leg +
        // 1 inside the array when t is just under 1.
        var t = (now - _shakeAt) / ShakeSeconds;
        var dx = 0f;
        if (t >= 1f)
        {
            _shakeAt = -1f;
        }
        else
        {
            var at = t * (ShakeX.Length - 1);
            var leg = Mathf.Min((int)at, ShakeX.Length - 2);
            dx = Mathf.Lerp(ShakeX[leg], ShakeX[leg + 1], EaseOut.Eval(at - leg));
        }
        _tagRt.anchoredPosition = TagHome(dx);
    }

    // The tag's bottom-right corner rests just past the bar's outer corner.
    private static Vector2 TagHome(float shakeX) => new(FabricUI.S(8f + shakeX), FabricUI.S(10f));

    /// <summary>
    /// Writes the full price before measuring, so the tag's width fits the widest count. It adds
    /// room on the right for the coin only when one was found, and syncs _shownCount to the text.
    /// </summary>
    private void BindCoin()
    {
        var sprite = Coin();
        var have = sprite != null;
        _coin.sprite = sprite;
        _coin.gameObject.SetActive(have);
        _count.text = Price.ToString(); // the price always fits in the width it was designed for
        var countW = Mathf.Ceil(_count.preferredWidth);
        var left = FabricUI.S(7f);
        var right = have ? FabricUI.S(20f) : FabricUI.S(7f);
        _tagRt.sizeDelta = new Vector2(left + countW + right, FabricUI.S(20f));
        _countRt.offsetMin = new Vector2(left, 0f);
        _countRt.offsetMax = new Vector2(-right, 0f);
        _shownCount = Price;
    }

    // Keeps the price hint on the bar's tip, rebuilt when the language changes.
    private void KeepHint()
    {
        // GetComponent is retried each frame until a KitTip is found on the bar; without one, no
        // hint is kept.
        if (_tip == null)
        {
            _tip = GetComponent<KitTip>();
        }
        if (_tip == null)
        {
            return;
        }
        if (_hintsGen != Loc.Generation)
        {
            _hintsGen = Loc.Generation;
            _hints = [new KitHint(string.Format(Loc.T("Hold to pay {0} rosaries"), Price), new[] { KitInput.Click })];
        }
        // Compares array references, so the tip is only reassigned after a rebuild or after
        // something else replaced its hints.
        if (_tip.Hints != _hints)
        {
            _tip.Hints = _hints;
        }
    }

    // --- Silksong-only calls, behind non-inlined wrappers so that Hollow Knight never touches them. ---

    // -1 means there is no save to spend.
    private static int Rosaries()
    {
        // Both Hollow Knight and a scene outside the game return -1, which every caller treats as
        // having no save.
        if (GameBridge.IsHK1)
        {
            return -1;
        }
        if (GameBridge.IsInGameScene)
        {
            return SilksongRosaries();
        }
        return -1;
    }

    private static void Pay()
    {
        if (!GameBridge.IsHK1)
        {
            SilksongPay();
        }
    }

    private static void ReportFail()
    {
        if (!GameBridge.IsHK1)
        {
            SilksongReportFail();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int SilksongRosaries()
    {
        // With no player data or currency manager, it also returns -1, so a press is denied
        // instead of paying.
        if (!PlayerData.HasInstance || ManagerSingleton<CurrencyManager>.UnsafeInstance == null)
        {
            return -1;
        }
        return CurrencyManager.GetCurrencyAmount(CurrencyType.Money);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongPay() => CurrencyManager.TakeCurrency(Price, CurrencyType.Money, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongReportFail() => CurrencyCounter.ReportFail(CurrencyType.Money);

    // --- Cues: the game's own sprite and sounds. ---

    private static Sprite _coinSprite;
    private static bool _coinLogged;
    private static readonly Lookup CoinLookup = new();

    private static Sprite Coin()
    {
        // Lookup decides whether to search the loaded sprites again. The log line is written once
        // per process and reports the result of the first call.
        if (CoinLookup.Due(_coinSprite == null))
        {
            _coinSprite = null;
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == CoinName && sprite.texture != null)
                {
                    _coinSprite = sprite;
                    break;
                }
            }
            CoinLookup.Done(_coinSprite != null);
        }
        if (!_coinLogged)
        {
            _coinLogged = true;
            Plugin.Logger.LogInfo(_coinSprite != null
                ? $"[RosaryToll] {CoinName} found ({_coinSprite.rect.width:F0}x{_coinSprite.rect.height:F0})."
                : $"[RosaryToll] {CoinName} is not in memory: the tag shows the price only.");
        }
        return _coinSprite;
    }

    private static AudioSource _source;
    private static AudioClip _holdClip;
    private static AudioClip _fullClip;
    private static AudioClip _failClip;
    private static string _clipsLoggedIn;

    // Resources.FindObjectsOfTypeAll walks every live UnityEngine.Object in the game, so a search that
    // found nothing is not repeated until the active scene has changed.
    private sealed class Lookup
    {
        /// <summary>
        /// Searches only while the sprite is missing, and then only if no search has run yet, the
        /// last search succeeded and its object has since gone, or the active scene changed.
        /// </summary>
        public bool Due(bool missing)
            => missing && (!_searched || _found || _scene != SceneManager.GetActiveScene().handle);
        public void Done(bool found)
        {
            _searched = true;
            _found = found;
            _scene = SceneManager.GetActiveScene().handle;
        }

        private int _scene;
        private bool _searched;
        private bool _found;
    }

    private static readonly Lookup ClipLookup = new();

    // One search resolves all three clips, however many were missing: walking every asset in memory once
    // finds them together.
    private static void FindClips()
    {
        // A change of area forces one search and one logged report per area, even when all three
        // clips are already cached.
        var zone = GameBridge.SceneMapZone(SceneManager.GetActiveScene().name) ?? "no area";
        var changedZone = zone != _clipsLoggedIn;
        if (!changedZone && !ClipLookup.Due(_holdClip == null || _fullClip == null || _failClip == null))
        {
            return;
        }
        var found = new bool[ClipCandidates.Length];
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip == null)
            {
                continue;
            }
            var at = Array.IndexOf(ClipCandidates, clip.name);
            if (at < 0)
            {
                continue;
            }
            found[at] = true;
            // The first match of each name is kept, and a clip already cached is never replaced.
            if (at == 0 && _holdClip == null)
            {
                _holdClip = clip;
            }
            else if (at == 1 && _fullClip == null)
            {
                _fullClip = clip;
            }
            else if (at == 2 && _failClip == null)
            {
                _failClip = clip;
            }
        }
        // The search counts as a success only when all three clips are held, so a partial result
        // is searched again after a scene change.
        ClipLookup.Done(_holdClip != null && _fullClip != null && _failClip != null);

        if (!changedZone)
        {
            return;
        }
        _clipsLoggedIn = zone;
        var report = new System.Text.StringBuilder("[RosaryToll] Clips in memory (" + zone + "):");
        for (var i = 0; i < ClipCandidates.Length; i++)
        {
            report.Append(i == 0 ? " " : ", ").Append(ClipCandidates[i]).Append(found[i] ? " yes" : " no");
        }
        Plugin.Logger.LogInfo(report.ToString());
    }

    /// <summary>
    /// A single hidden 2D source that survives scene loads and keeps playing when the listener is
    /// paused. It is made on first use and shared by every bar.
    /// </summary>
    private static AudioSource Source()
    {
        if (_source != null)
        {
            return _source;
        }
        var go = new GameObject("StitchworkRosaryToll") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        _source = go.AddComponent<AudioSource>();
        _source.spatialBlend = 0f;
        _source.playOnAwake = false;
        _source.ignoreListenerPause = true;
        if (!GameBridge.IsHK1)
        {
            SilksongRouteToUi(_source);
        }
        return _source;
    }

    // Routes the source through the mixer group of the game's default UI audio source.
    // Hollow Knight keeps the source's default mixer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongRouteToUi(AudioSource source)
    {
        var ui = GlobalSettings.Audio.DefaultUIAudioSourcePrefab;
        if (ui != null)
        {
            source.outputAudioMixerGroup = ui.outputAudioMixerGroup;
        }
    }

    /// <summary>
    /// Loops the hold clip until StopHold runs; with no clip found, the hold is silent.
    /// </summary>
    private static void PlayHold()
    {
        FindClips();
        if (_holdClip == null)
        {
            return;
        }
        var source = Source();
        source.clip = _holdClip;
        source.loop = true;
        source.Play();
    }

    private static void StopHold()
    {
        if (_source == null)
        {
            return;
        }
        _source.Stop();
        _source.loop = false;
    }

    private static void PlayFull()
    {
        FindClips();
        if (_fullClip != null)
        {
            Source().PlayOneShot(_fullClip);
        }
    }

    private static void PlayFail()
    {
        FindClips();
        if (_failClip != null)
        {
            Source().PlayOneShot(_failClip);
        }
    }
}
