// Stand-in for the Unity engine (host program, not rebuilt): objects, game objects, components,
// behaviours and the frame loop that calls them. Only the members that src/ calls; a host or a
// test drives frames through StandInEngine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: each instance joins a shared live list that the find
    /// methods scan, and a destroyed object drops out of that list and compares equal to null.
    /// Lifecycle calls and coroutine steps are driven from StandInEngine.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool _destroyed;
        internal static readonly List<Object> Live = new List<Object>();

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { lock (Live) Live.Add(this); }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && _destroyed);
        public override string ToString() => name + " (" + GetType().Name + ")";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public static void Destroy(Object obj) { if (obj) StandInEngine.DestroyLater(obj); }
        /// <summary>
        /// The delay t is ignored and the object is destroyed as by the one-argument overload,
        /// whereas the engine waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// The mark goes on the root of the hierarchy even for a child object, whereas the engine
        /// only honours this call for root objects or their components and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent);
        /// <summary>
        /// The rotation argument is dropped and only the position is set, whereas the engine
        /// applies both to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)CloneObject(original, null);
            (c as GameObject ?? (c as Component)?.gameObject).transform.position = position;
            return c;
        }
        public static Object Instantiate(Object original) => CloneObject(original, null);

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c)
            {
                var index = c.gameObject.components.IndexOf(c);
                return c.gameObject.Clone(parent).components[index];
            }
            var copy = (Object)original.MemberwiseCloneObject();
            lock (Live) Live.Add(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, System.Threading.Interlocked.Increment(ref _nextId));
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// The sort mode is ignored, so results come in live-list order even where the engine would
        /// sort by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            Object[] all;
            lock (Live) all = Live.ToArray();
            return all.Where(o => !o._destroyed && type.IsInstanceOfType(o) && (includeInactive || IsActiveObject(o))).ToArray();
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode)
            => FindObjectsOfType(type, inactive == FindObjectsInactive.Include);

        private static bool IsActiveObject(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        /// <summary>Throws on a destroyed component, as the engine does.</summary>
        public GameObject gameObject => _destroyed ? throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed.") : _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public new string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => _gameObject.GetComponentsInChildren(false, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => _gameObject.GetComponentInParent(type);
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Behaviour b && b.enabled && _gameObject.activeInHierarchy) StandInEngine.Call(this, "OnDisable");
            StandInEngine.Call(this, "OnDestroy");
            _gameObject?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy) StandInEngine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> _routines = new List<Coroutine>();
        internal bool _started;
        internal bool _awoken;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            _routines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; _routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in _routines.Where(r => r.Routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in _routines.ToList()) c.Done = true; _routines.Clear(); }
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));
        /// <summary>
        /// Empty here, so routines started by Invoke keep running, whereas the engine cancels every
        /// pending Invoke on this behaviour.
        /// </summary>
        public void CancelInvoke() { }
        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            StandInEngine.Call(this, methodName);
        }
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    /// <summary>A running routine, stepped once a frame by the stand-in frame loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _waitUntil = -1f;
        private object _waiting;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; _stack.Push(routine); }

        internal void Step()
        {
            if (Done) return;
            if (_waitUntil >= 0f) { if (Time.time < _waitUntil) return; _waitUntil = -1f; }
            if (_waiting is Coroutine c && !c.Done) return;
            if (_waiting is AsyncOperation op && !op.isDone) return;
            _waiting = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: _waitUntil = Time.time + w.Seconds; return;
                    case Coroutine inner: _waiting = inner; return;
                    case AsyncOperation op2: _waiting = op2; return;
                    case IEnumerator nested: _stack.Push(nested); if (nested is CustomYieldInstruction) return; continue;
                    default: return;
                }
            }
            Done = true;
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type);
    }
}

namespace UnityEngine
{
    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
}

namespace UnityEngine
{
    /// <summary>Finds loaded objects; the stand-in loads nothing from disk.</summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { lock (Object.Live) return Object.Live.OfType<T>().Where(o => !o._destroyed).ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { lock (Object.Live) return Object.Live.Where(o => type.IsInstanceOfType(o) && !o._destroyed).ToArray(); }
        /// <summary>
        /// Always null, since nothing is loaded from disk, whereas the engine returns the asset
        /// found at that path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static void UnloadAsset(Object assetToUnload) { }
    }
}
