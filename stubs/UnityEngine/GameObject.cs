// Stand-in for the Unity engine (host program, not rebuilt): game objects and their transform
// hierarchy. Only the members that src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _dontDestroy;
        internal SceneManagement.Scene _scene;

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManagement.SceneManager.GetActiveScene();
            bool ui = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AddComponentInternal(ui ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => transform.root.gameObject._scene;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Descendants().Where(g => g.activeInHierarchy).ToList();
            _activeSelf = value;
            var after = Descendants().Where(g => g.activeInHierarchy).ToList();
            foreach (var g in before.Except(after)) foreach (var c in g.components.ToList()) if (c is Behaviour b && b.enabled) StandInEngine.Call(c, "OnDisable");
            foreach (var g in after.Except(before))
                foreach (var c in g.components.ToList())
                {
                    if (c is MonoBehaviour m && !m._awoken) { m._awoken = true; StandInEngine.Call(c, "Awake"); }
                    if (c is Behaviour b && b.enabled) StandInEngine.Call(c, "OnEnable");
                }
        }

        internal IEnumerable<GameObject> Descendants()
        {
            yield return this;
            foreach (Transform child in transform) foreach (var g in child.gameObject.Descendants()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // RequireComponent is honoured, as the engine does.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null)
                    {
                        if (typeof(Transform).IsAssignableFrom(need)) { if (need == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(); }
                        else AddComponent(need);
                    }
            if (type == typeof(RectTransform)) { if (!(transform is RectTransform)) ReplaceTransform(); return transform; }
            var c = AddComponentInternal(type);
            if (c is MonoBehaviour m && activeInHierarchy) { m._awoken = true; StandInEngine.Call(c, "Awake"); }
            if (c is Behaviour b && b.enabled && activeInHierarchy && !c._destroyed) StandInEngine.Call(c, "OnEnable");
            return c;
        }

        private Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            components.Add(c);
            return c;
        }

        private void ReplaceTransform()
        {
            var old = transform;
            var rt = new RectTransform { _gameObject = this };
            rt.CopyFrom(old);
            components[0] = rt;
            old._destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c._destroyed);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && !c._destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c._destroyed).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Descendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => Descendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public bool CompareTag(string tag) => this.tag == tag;
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.ToList()) StandInEngine.Call(c, methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var g in Descendants().ToList()) g.SendMessage(methodName, value, options);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in StandInEngine.Roots().Where(r => r.name == parts[0] && r.activeInHierarchy))
                {
                    var t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return StandInEngine.Roots().SelectMany(r => r.Descendants()).FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => StandInEngine.Roots().SelectMany(r => r.Descendants()).Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { tag = tag, layer = layer, _activeSelf = _activeSelf };
            copy.components.Clear();
            foreach (var c in components)
            {
                var cc = (Component)c.MemberwiseCloneObject();
                cc._gameObject = copy;
                if (cc is MonoBehaviour mb) { mb._awoken = false; mb._started = false; typeof(MonoBehaviour).GetField("_routines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(mb, new List<Coroutine>()); }
                lock (Live) Live.Add(cc);
                copy.components.Add(cc);
            }
            copy.transform.ResetChildren();
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform) child.gameObject.Clone(copy.transform).name = child.gameObject.name;
            foreach (var g in copy.Descendants().ToList())
                foreach (var c in g.components.ToList())
                    if (c is MonoBehaviour m && g.activeInHierarchy && !m._awoken) { m._awoken = true; StandInEngine.Call(c, "Awake"); if (m.enabled) StandInEngine.Call(c, "OnEnable"); }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyNow();
            // The transform goes last: the other components still reach the hierarchy while they go.
            foreach (var c in components.Skip(1).Reverse().ToList()) c.DestroyNow();
            var t = transform;
            t.SetParent(null, false);
            t.DestroyNow();
            base.DestroyNow();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
