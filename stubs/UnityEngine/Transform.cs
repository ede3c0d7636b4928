// Stand-in for the Unity engine (host program, not rebuilt): the transform hierarchy and UI
// rectangles. Only the members that src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the transform hierarchy and UI rectangles; world values are worked out on each read
    /// from the parent chain, and a rectangle's local position is derived from its anchors and the
    /// parent's rect.
    /// </summary>
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public bool hasChanged { get; set; }

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale;
            _parent = other._parent; _children = other._children;
            if (_parent != null) _parent._children[_parent._children.IndexOf(other)] = this;
            foreach (var c in _children) c._parent = this;
        }
        internal void ResetChildren() { _children = new List<Transform>(); _parent = null; }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || ReferenceEquals(p, _parent) && p != null) return;
            var wp = position; var wr = rotation; var ws = lossyScale;
            _parent?._children.Remove(this);
            _parent = p is null || p._destroyed ? null : p;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = _parent != null ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            if (_parent == null) gameObject._scene = SceneManagement.SceneManager.GetActiveScene();
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        /// <summary>
        /// Setting right or up only resets the rotation to identity, whereas the engine turns the
        /// transform so that axis points along the given value.
        /// </summary>
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.identity; }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.identity; }
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        public Vector3 InverseTransformVector(Vector3 v) { var l = Quaternion.Inverse(rotation) * v; var s = lossyScale; return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z); }
        /// <summary>
        /// Adds the offset in the parent's space, ignoring the transform's own rotation, whereas
        /// the engine's default Space.Self moves along the transform's local axes.
        /// </summary>
        public void Translate(Vector3 t) => localPosition += t;
        public void Translate(Vector3 t, Space space) => position += space == Space.World ? t : rotation * t;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        /// <summary>
        /// Empty, so the transform does not turn, whereas the engine rotates it to face the target.
        /// </summary>
        public void LookAt(Transform target) { }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        /// <summary>
        /// A transform without a parent reports index 0 and ignores reordering, whereas the engine
        /// orders root transforms within their scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in _children.ToList()) c.SetParent(null); }
    }

    /// <summary>A UI rectangle laid out against its parent's: anchors, pivot and size, as the engine does.</summary>
    public class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        // The anchored position is what is kept; the local position follows the anchors.
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchoredPosition.x, anchoredPosition.y, _localPosition.z);
            set { anchoredPosition = value; _localPosition.z = value.z; }
        }
        public override Vector3 localPosition
        {
            get { var r = AnchorReference(); return new Vector3(anchoredPosition.x + r.x, anchoredPosition.y + r.y, _localPosition.z); }
            set { var r = AnchorReference(); anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); _localPosition.z = value.z; }
        }

        private Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        // The anchor point (pivot-weighted between the anchors) in the parent's local space.
        private Vector2 AnchorReference()
        {
            var pr = ParentRect;
            var amin = new Vector2(pr.x + pr.width * anchorMin.x, pr.y + pr.height * anchorMin.y);
            var amax = new Vector2(pr.x + pr.width * anchorMax.x, pr.y + pr.height * anchorMax.y);
            return new Vector2(amin.x + (amax.x - amin.x) * pivot.x, amin.y + (amax.y - amin.y) * pivot.y);
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void GetWorldCorners(Vector3[] corners) => GetCorners(corners, true);
        public void GetLocalCorners(Vector3[] corners) => GetCorners(corners, false);
        private void GetCorners(Vector3[] corners, bool world)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
            if (world) for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect; var s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else s.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Left || edge == Edge.Right ? 0 : 1;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1 : 0;
            var amin = anchorMin; var amax = anchorMax; amin[axis] = a; amax[axis] = a; anchorMin = amin; anchorMax = amax;
            var sd = sizeDelta; sd[axis] = size; sizeDelta = sd;
            var ap = anchoredPosition; ap[axis] = end ? -inset - size * (1 - pivot[axis]) : inset + size * pivot[axis]; anchoredPosition = ap;
        }
        public void ForceUpdateRectTransforms() { }
    }
}
