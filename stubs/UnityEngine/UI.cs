// Stand-in for the Unity engine's UI and event system (host program, not rebuilt): canvases,
// graphics, text, controls, layout components and pointer events. Controls keep their values and
// call their listeners, and ExecuteEvents delivers pointer events to handlers, so that a run can
// build a window and click it; nothing is drawn and layout is not computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Controls here change their values only when their setters or handlers are called, and sizes
    /// come from the character-count measure in TextGenerator. Layout groups, fitters, mesh effects
    /// and scalers hold their settings and act on nothing.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public static event Action willRenderCanvases;
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        /// <summary>
        /// SetAlpha discards its value and GetAlpha always gives 1 in this stub, while Unity's
        /// CanvasRenderer stores the alpha and gives it back.
        /// </summary>
        public void SetAlpha(float a) { }
        public Mesh Mesh { get; private set; }
        public void SetMesh(Mesh mesh) => Mesh = mesh;
        public float GetAlpha() => 1f;
        public void SetColor(Color c) { }
        public int materialCount { get; set; }
        public void Clear() { }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public struct UIVertex
    {
        public Vector3 position; public Vector3 normal; public Vector4 tangent; public Color32 color; public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int startCharIdx; public int height; public float topY; public float leading; }
    public struct TextGenerationSettings
    {
        public Font font; public Color color; public int fontSize; public float lineSpacing; public bool richText; public float scaleFactor;
        public FontStyle fontStyle; public TextAnchor textAnchor; public bool alignByGeometry; public bool resizeTextForBestFit;
        public int resizeTextMinSize, resizeTextMaxSize; public bool updateBounds; public VerticalWrapMode verticalOverflow; public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents; public Vector2 pivot; public bool generateOutOfBounds;
    }
    /// <summary>Measures text as a fixed advance per character (half the font size) and one line per line break; wraps at the width.</summary>
    public class TextGenerator
    {
        private readonly List<UICharInfo> _chars = new List<UICharInfo>();
        private readonly List<UILineInfo> _lines = new List<UILineInfo>();
        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }
        public int characterCount => _chars.Count;
        public int characterCountVisible => _chars.Count;
        public int lineCount => _lines.Count;
        public IList<UICharInfo> characters => _chars;
        public IList<UILineInfo> lines => _lines;
        public void GetCharacters(List<UICharInfo> chars) { chars.Clear(); chars.AddRange(_chars); }
        public void GetLines(List<UILineInfo> lines) { lines.Clear(); lines.AddRange(_lines); }
        public UICharInfo[] GetCharactersArray() => _chars.ToArray();
        public UILineInfo[] GetLinesArray() => _lines.ToArray();
        public Rect rectExtents { get; private set; }
        public bool Populate(string str, TextGenerationSettings s)
        {
            _chars.Clear(); _lines.Clear();
            float adv = s.fontSize * 0.5f, lh = s.fontSize * 1.15f * Math.Max(0.1f, s.lineSpacing == 0 ? 1 : s.lineSpacing), x = 0, y = 0, maxW = 0;
            _lines.Add(new UILineInfo { startCharIdx = 0, height = (int)lh, topY = 0 });
            str ??= "";
            for (int i = 0; i < str.Length; i++)
            {
                // Wrapping in this stub comes only from the fixed advance against
                // generationExtents.x. Word boundaries play no part, whereas Unity's generator
                // breaks lines between words.
                bool wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0 && x + adv > s.generationExtents.x;
                if (str[i] == '\n' || wrap)
                {
                    if (wrap) { y -= lh; x = 0; _lines.Add(new UILineInfo { startCharIdx = i, height = (int)lh, topY = y }); }
                    else { _chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0 }); y -= lh; x = 0; _lines.Add(new UILineInfo { startCharIdx = i + 1, height = (int)lh, topY = y }); continue; }
                }
                _chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = adv });
                x += adv; maxW = Math.Max(maxW, x);
            }
            _chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0 });
            rectExtents = new Rect(0, y - lh, maxW, -y + lh);
            return true;
        }
        /// <summary>
        /// This stub measures width with a fresh settings struct that keeps only fontSize and
        /// lineSpacing. Overflow mode and extents are dropped, so text is never wrapped when width
        /// is measured.
        /// </summary>
        public float GetPreferredWidth(string str, TextGenerationSettings s) { Populate(str, new TextGenerationSettings { fontSize = s.fontSize, lineSpacing = s.lineSpacing }); return rectExtents.width; }
        public float GetPreferredHeight(string str, TextGenerationSettings s) { Populate(str, s); return rectExtents.height; }
        public void Invalidate() { }
    }
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// The camera argument is ignored in this stub and world corners are compared with the
        /// screen point directly. Unity projects the point through the camera when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4]; rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
        /// <summary>
        /// This stub ignores the camera and always returns true. Unity returns false when the
        /// screen ray does not meet the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var l = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0); return true; }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        /// <summary>
        /// This stub returns the plain rect without pixel snapping. Unity snaps to whole pixels
        /// when the canvas is pixel perfect.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rect, Canvas canvas) => rect.rect;
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rt = child as RectTransform; if (rt == null) return new Bounds();
            var c = new Vector3[4]; rt.GetWorldCorners(c);
            var a = root.InverseTransformPoint(c[0]); var b = root.InverseTransformPoint(c[2]);
            var bb = new Bounds((a + b) * 0.5f, Vector3.zero); bb.Encapsulate(a); bb.Encapsulate(b); return bb;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform t) => CalculateRelativeRectTransformBounds(t, t);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem?.currentInputModule; selectedObject = eventSystem?.currentSelectedGameObject; }
        public BaseInputModule currentInputModule { get; }
        public GameObject selectedObject { get; set; }
        public bool used { get; private set; }
        public void Use() { used = true; }
        public void Reset() { used = false; }
    }
    public struct RaycastResult
    {
        public GameObject gameObject; public BaseRaycaster module; public float distance; public float index; public int depth;
        public int sortingLayer, sortingOrder; public Vector3 worldPosition, worldNormal; public Vector2 screenPosition; public int displayIndex;
        public bool isValid => gameObject != null;
        public void Clear() { this = default; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject lastPress { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0;
    }
    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }
    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
    }
    public class PointerInputModule : BaseInputModule { }
    public class StandaloneInputModule : PointerInputModule { }

    /// <summary>Holds the selection and the input module; RaycastAll asks each raycaster in the scene.</summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        public static EventSystem current { get; set; }
        protected virtual void OnApplicationFocus(bool hasFocus) => isFocused = hasFocus;
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public bool isFocused { get; set; } = true;
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        protected override void OnEnable() { Systems.Add(this); if (current == null) current = this; }
        protected override void OnDisable() { Systems.Remove(this); if (current == this) current = Systems.Count > 0 ? Systems[0] : null; }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, null);
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (currentSelectedGameObject == selected) return;
            var e = pointer ?? new BaseEventData(this);
            ExecuteEvents.Execute(currentSelectedGameObject, e, ExecuteEvents.deselectHandler);
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute(selected, e, ExecuteEvents.selectHandler);
        }
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Results are appended in the order the raycasters are found and are never sorted in
            // this stub. Unity sorts the combined list so the front-most hit comes first across
            // all raycasters.
            foreach (var r in Object.FindObjectsOfType<BaseRaycaster>()) if (r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
        }
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// The pointerId is ignored in this stub, and a fresh raycast is made at
        /// Input.mousePosition. Unity asks the current input module about the last known state of
        /// that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var list = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, list);
            return list.Count > 0;
        }
        public void UpdateModules() { }
        /// <summary>The module's process, then the selected object's update (where a field runs its queued keys).</summary>
        protected virtual void Update()
        {
            currentInputModule?.Process();
            if (current == this && currentSelectedGameObject != null)
                ExecuteEvents.Execute(currentSelectedGameObject, new BaseEventData(this), ExecuteEvents.updateSelectedHandler);
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler => (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IBeginDragHandler> beginDragHandler => (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static EventFunction<IDragHandler> dragHandler => (h, e) => h.OnDrag((PointerEventData)e);
        public static EventFunction<IEndDragHandler> endDragHandler => (h, e) => h.OnEndDrag((PointerEventData)e);
        public static EventFunction<IScrollHandler> scrollHandler => (h, e) => h.OnScroll((PointerEventData)e);
        public static EventFunction<ISelectHandler> selectHandler => (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, e) => h.OnDeselect(e);
        public static EventFunction<ISubmitHandler> submitHandler => (h, e) => h.OnSubmit(e);
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler => (h, e) => h.OnUpdateSelected(e);
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var hs = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            // An exception thrown by a handler leaves this stub's Execute and stops the remaining
            // handlers. Unity catches it, logs it and goes on with the next handler.
            foreach (var h in hs) functor(h, eventData);
            return hs.Count > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root?.transform; t != null; t = t.parent) if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            // This stub counts every component of type T, disabled ones included. Unity considers
            // only handlers that are active and enabled, the same filter Execute applies above.
            for (var t = root?.transform; t != null; t = t.parent) if (t.gameObject.GetComponents<T>().Length > 0) return t.gameObject;
            return null;
        }
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && go.GetComponents<T>().Length > 0;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The new input system's mouse, read from the stand-in's UnityEngine.Input buttons.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl(0);
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
    }
}
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control { public Vector2 ReadValue() => Input.mousePosition; }
    public class ButtonControl { private readonly int _button; public ButtonControl(int button) { _button = button; } public bool isPressed => Input.GetMouseButton(_button); }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal(); void CalculateLayoutInputVertical();
        float minWidth { get; } float preferredWidth { get; } float flexibleWidth { get; }
        float minHeight { get; } float preferredHeight { get; } float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface ICanvasElement { }
    public interface IClippable { }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _idx = new List<int>();
        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _idx.Count;
        public void Clear() { _verts.Clear(); _idx.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => _verts[i] = vertex;
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, (Vector4)uv0);
        public void AddVert(UIVertex v) => _verts.Add(v);
        public void AddTriangle(int a, int b, int c) { _idx.Add(a); _idx.Add(b); _idx.Add(c); }
        public void AddUIVertexQuad(UIVertex[] verts) { int s = _verts.Count; _verts.AddRange(verts); AddTriangle(s, s + 1, s + 2); AddTriangle(s + 2, s + 3, s); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts) { int s = _verts.Count; _verts.AddRange(verts); for (int i = 0; i < verts.Count; i++) _idx.Add(s + i); }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in _idx) stream.Add(_verts[i]); }
        /// <summary>
        /// FillMesh leaves the mesh untouched in this stub. Unity writes the collected vertices and
        /// indices into it; BuildMesh below is the way to read the geometry here.
        /// </summary>
        public void FillMesh(Mesh mesh) { }
        public void Dispose() { }
    }

    public abstract class Graphic : EventSystems.UIBehaviour, ICanvasElement
    {
        private Color _color = Color.white;
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get; set; }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public int depth => 0;
        public static Material defaultGraphicMaterial { get; } = new Material((Shader)null) { name = "Default UI Material" };
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); SetLayoutDirty(); }
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        /// <summary>
        /// This stub sets color at once and ignores duration and ignoreTimeScale. Unity tweens the
        /// CanvasRenderer's color over the duration and leaves Graphic.color unchanged.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        /// <summary>
        /// This stub writes the alpha into color immediately. Unity fades the CanvasRenderer's
        /// alpha over time and does not change Graphic.color.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, alpha);
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect();
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
        protected virtual void UpdateGeometry() { }
        /// <summary>Stand-in only: runs OnPopulateMesh and the mesh modifiers once, as a canvas rebuild would.</summary>
        public VertexHelper BuildMesh()
        {
            var vh = new VertexHelper(); OnPopulateMesh(vh);
            foreach (var m in GetComponents<IMeshModifier>()) m.ModifyMesh(vh);
            return vh;
        }
    }
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }
    public abstract class MaskableGraphic : Graphic, IMaterialModifier, IClippable
    {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void RecalculateMasking() { }
        public virtual void RecalculateClipping() { }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => _override ?? sprite; set => _override = value; }
        private Sprite _override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public bool hasBorder => sprite != null && sprite.border != Vector4.zero;
        public override Texture mainTexture => sprite?.texture;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0;
        /// <summary>
        /// This stub gives the raw pixel width of sprite, ignoring overrideSprite and
        /// pixelsPerUnit. Unity uses the active sprite and divides by pixels per unit.
        /// </summary>
        public float preferredWidth => sprite == null ? 0 : sprite.rect.width;
        public float flexibleWidth => -1;
        public float minHeight => 0;
        public float preferredHeight => sprite == null ? 0 : sprite.rect.height;
        public float flexibleHeight => -1;
        public int layoutPriority => 0;
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }

    public class FontData { public Font font; public int fontSize; public FontStyle fontStyle; public bool richText = true; public TextAnchor alignment; }
    public class Text : MaskableGraphic, ILayoutElement
    {
        private string _text = "";
        private TextGenerator _gen, _genLayout;
        public virtual string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float pixelsPerUnit => 1f;
        public override Texture mainTexture => null;
        public TextGenerator cachedTextGenerator { get { _gen ??= new TextGenerator(); _gen.Populate(_text, GetGenerationSettings(rectTransform != null ? rectTransform.rect.size : Vector2.zero)); return _gen; } }
        public TextGenerator cachedTextGeneratorForLayout => _genLayout ??= new TextGenerator();
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = font, fontSize = fontSize, fontStyle = fontStyle, lineSpacing = lineSpacing, richText = supportRichText, textAnchor = alignment,
            horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow, generationExtents = extents, scaleFactor = 1, color = color,
        };
        public static Vector2 GetTextAnchorPivot(TextAnchor anchor) => new Vector2((int)anchor % 3 * 0.5f, 1f - (int)anchor / 3 * 0.5f);
        public void FontTextureChanged() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => new TextGenerator().GetPreferredWidth(StripTags(_text), GetGenerationSettings(Vector2.zero));
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => new TextGenerator().GetPreferredHeight(StripTags(_text), GetGenerationSettings(new Vector2(rectTransform != null ? rectTransform.rect.width : 0, 0)));
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        private string StripTags(string s) => supportRichText ? System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "") : s;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1, fadeDuration = 0.1f };
    }
    public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }
    public class Selectable : EventSystems.UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public static List<Selectable> allSelectablesArray => new List<Selectable>(Object.FindObjectsOfType<Selectable>());
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual bool IsInteractable() => interactable && isActiveAndEnabled;
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) onClick.Invoke(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
    }
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public enum ToggleTransition { None, Fade }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public ToggleGroup group { get; set; }
        public ToggleTransition toggleTransition { get; set; }
        /// <summary>
        /// The group is never consulted in this stub, so turning one toggle on leaves the others in
        /// its ToggleGroup on. Unity switches the rest of the group off.
        /// </summary>
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) isOn = !isOn; }
    }
    public class ToggleGroup : EventSystems.UIBehaviour { public bool allowSwitchOff { get; set; } }
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get => _value; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(minValue, maxValue) ? 0 : Mathf.InverseLerp(minValue, maxValue, value); set => this.value = Mathf.Lerp(minValue, maxValue, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        protected virtual void Set(float input, bool send)
        {
            var v = Mathf.Clamp(input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            if (send) onValueChanged.Invoke(v);
        }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
    }
    public class Scrollbar : Selectable, IDragHandler, IBeginDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        private float _value;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        /// <summary>
        /// numberOfSteps is ignored in this stub, so any value in 0 to 1 is kept. Unity rounds the
        /// value to the nearest step when there is more than one step.
        /// </summary>
        public float value { get => _value; set { var v = Mathf.Clamp01(value); if (_value == v) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) => _value = Mathf.Clamp01(v);
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
    }
    public class ScrollRect : EventSystems.UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ILayoutElement
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        private Vector2 _pos = new Vector2(0, 1);
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }
        public Vector2 normalizedPosition { get => _pos; set { if (_pos == value) return; _pos = value; onValueChanged.Invoke(value); } }
        public float horizontalNormalizedPosition { get => _pos.x; set => normalizedPosition = new Vector2(value, _pos.y); }
        public float verticalNormalizedPosition { get => _pos.y; set => normalizedPosition = new Vector2(_pos.x, value); }
        public void StopMovement() => velocity = Vector2.zero;
        /// <summary>
        /// This stub only changes verticalNormalizedPosition. The content is never moved,
        /// horizontal scrolling is not handled, and nothing happens when vertical is off. Unity
        /// moves the content along both enabled axes.
        /// </summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!vertical || content == null) return;
            var view = viewport != null ? viewport : transform as RectTransform;
            float over = content.rect.height - (view != null ? view.rect.height : 0);
            if (over <= 0) return;
            verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + data.scrollDelta.y * scrollSensitivity / over);
        }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => -1; public virtual float preferredWidth => -1; public virtual float flexibleWidth => -1;
        public virtual float minHeight => -1; public virtual float preferredHeight => -1; public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => -1;
    }
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        protected enum EditState { Continue, Finish }
        private string _text = "";
        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool send)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (send) onValueChanged.Invoke(value);
        }
        public Text textComponent { get; set; }
        protected TextGenerator cachedInputTextGenerator { get; } = new TextGenerator();
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool multiLine => lineType != LineType.SingleLine;
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool shouldHideMobileInput { get; set; }
        public int caretPosition { get => _caret; set { _caret = Mathf.Clamp(value, 0, _text.Length); selectionAnchorPosition = selectionFocusPosition = _caret; } }
        private int _caret;
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public void ActivateInputField() { isFocused = true; wasCanceled = false; }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(_text); }
        public void ForceLabelUpdate() { if (textComponent != null) textComponent.text = _text; }
        /// <summary>
        /// The shift flag is ignored in this stub, so the selection collapses to the caret. Unity
        /// extends the selection when shift is true.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = _text.Length;
        public void MoveTextStart(bool shift) => caretPosition = 0;
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) => ActivateInputField();
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        /// <summary>Runs the IMGUI events queued by <see cref="ProcessEvent"/>; called once a frame while selected.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            while (_queue.Count > 0)
            {
                var e = _queue.Dequeue();
                if (KeyPressed(e) == EditState.Finish) { DeactivateInputField(); break; }
            }
        }
        private readonly Queue<Event> _queue = new Queue<Event>();
        public void ProcessEvent(Event e) => _queue.Enqueue(e);
        protected EditState KeyPressed(Event evt)
        {
            if (readOnly) return EditState.Continue;
            switch (evt.keyCode)
            {
                case KeyCode.Backspace: if (_caret > 0) { var t = _text.Remove(_caret - 1, 1); _caret--; text = t; } return EditState.Continue;
                case KeyCode.Delete: if (_caret < _text.Length) text = _text.Remove(_caret, 1); return EditState.Continue;
                case KeyCode.LeftArrow: caretPosition = _caret - 1; return EditState.Continue;
                case KeyCode.RightArrow: caretPosition = _caret + 1; return EditState.Continue;
                case KeyCode.Home: caretPosition = 0; return EditState.Continue;
                case KeyCode.End: caretPosition = _text.Length; return EditState.Continue;
                case KeyCode.Escape: wasCanceled = true; return EditState.Finish;
                case KeyCode.Return: case KeyCode.KeypadEnter: if (lineType != LineType.MultiLineNewline) { onSubmit.Invoke(_text); return EditState.Finish; } break;
            }
            char c = evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter ? '\n' : evt.character;
            if (c == 0) return EditState.Continue;
            // Only onValidateInput filters characters in this stub. characterValidation and
            // contentType are not applied, whereas Unity checks each typed character against them.
            if (onValidateInput != null) c = onValidateInput(_text, _caret, c);
            if (c == 0) return EditState.Continue;
            var n = _text.Insert(_caret, c.ToString()); _caret++; text = n;
            return EditState.Continue;
        }
    }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    public class LayoutElement : EventSystems.UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public float minWidth { get; set; } = -1; public float preferredWidth { get; set; } = -1; public float flexibleWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1; public float preferredHeight { get; set; } = -1; public float flexibleHeight { get; set; } = -1;
        public int layoutPriority { get; set; } = 1;
    }
    public abstract class LayoutGroup : EventSystems.UIBehaviour, ILayoutElement, ILayoutGroup
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        /// <summary>The active children that take part in layout.</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                {
                    var rt = t as RectTransform;
                    if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                    var ig = rt.GetComponent<ILayoutIgnorer>();
                    if (ig != null && ig.ignoreLayout) continue;
                    list.Add(rt);
                }
                return list;
            }
        }
        /// <summary>Places a child along one axis (0 horizontal, 1 vertical) from the top left.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(0, 1);
            var sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd;
            var ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot.x : -pos - size * (1 - rect.pivot.y);
            rect.anchoredPosition = ap;
        }
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxis(rect, axis, pos, rect.sizeDelta[axis]);
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        /// <summary>
        /// The empty layout methods here mean layout groups never place their children. Unity's
        /// horizontal, vertical and grid groups size and position each child from these calls.
        /// </summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        public virtual float minWidth => 0; public virtual float preferredWidth => 0; public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0; public virtual float preferredHeight => 0; public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        protected void SetDirty() { }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }
    public class ContentSizeFitter : EventSystems.UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
    public class AspectRatioFitter : EventSystems.UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both rebuild calls do nothing in this stub. Unity recalculates layout under the root
        /// immediately or on the next canvas update.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
    public static class LayoutUtility
    {
        static float Get(RectTransform rect, Func<ILayoutElement, float> f, float def)
        {
            if (rect == null) return def;
            float best = def; int prio = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                var v = f(e); if (v < 0) continue;
                if (e.layoutPriority > prio) { prio = e.layoutPriority; best = v; } else if (e.layoutPriority == prio && v > best) best = v;
            }
            return best;
        }
        public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth, 0);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0));
        public static float GetFlexibleWidth(RectTransform rect) => Get(rect, e => e.flexibleWidth, 0);
        public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight, 0);
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleHeight(RectTransform rect) => Get(rect, e => e.flexibleHeight, 0);
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
    }
    public abstract class BaseMeshEffect : EventSystems.UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        public virtual void ModifyMesh(Mesh mesh) { }
    }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// This stub adds no vertices, so Shadow and Outline leave the mesh unchanged. Unity copies
        /// the vertices offset by effectDistance in effectColor.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public class Outline : Shadow { }
    public class Mask : EventSystems.UIBehaviour { public bool showMaskGraphic { get; set; } = true; public RectTransform rectTransform => transform as RectTransform; }
    public class RectMask2D : EventSystems.UIBehaviour { public Vector4 padding { get; set; } public Vector2Int softness { get; set; } public RectTransform rectTransform => transform as RectTransform; }
    /// <summary>Hits every active graphic under the canvas whose rectangle holds the pointer, front-most first.</summary>
    public class GraphicRaycaster : EventSystems.BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            var hits = new List<(Graphic g, int order)>();
            int order = 0;
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                order++;
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                bool blocked = false;
                for (var t = g.transform; t != null && !blocked; t = t.parent) { var cg = t.GetComponent<CanvasGroup>(); if (cg != null && !cg.blocksRaycasts) blocked = true; if (t == transform) break; }
                if (blocked || !RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position)) continue;
                hits.Add((g, order));
            }
            foreach (var h in hits.OrderByDescending(x => x.order))
                resultAppendList.Add(new RaycastResult { gameObject = h.g.gameObject, module = this, depth = h.order, sortingOrder = canvas != null ? canvas.sortingOrder : 0, screenPosition = eventData.position, index = resultAppendList.Count });
        }
    }
    /// <summary>
    /// The settings here are only stored in this stub and Canvas.scaleFactor stays at its own
    /// value. Unity's CanvasScaler sets the canvas scale factor from screen size and these
    /// settings.
    /// </summary>
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }
    public static class CanvasUpdateRegistry
    {
        public static bool IsRebuildingLayout() => false;
        public static bool IsRebuildingGraphics() => false;
    }
    public class DefaultControls { }
}
