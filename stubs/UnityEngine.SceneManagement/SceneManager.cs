// Stand-in for the Unity engine (host program, not rebuilt): scenes and the scene manager. A
// host loads a scene by name; the stand-in makes a scene, empty or built by what
// StandInEngine.SceneContents holds for its name, and raises the load events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int _handle;
        internal string _name;
        public string name => _name;
        public string path => "Assets/Scenes/" + _name + ".unity";
        public int handle => _handle;
        public int buildIndex => SceneManager.BuildIndex(_name);
        public bool isLoaded => _handle != 0 && SceneManager.IsLoaded(this);
        public bool IsValid() => _handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.scene == self && !g._dontDestroy).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => "Assets/Scenes/" + SceneManager.BuildName(buildIndex) + ".unity";
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static readonly List<Scene> _loaded = new List<Scene>();
        private static readonly List<string> _build = new List<string>();
        private static Scene _active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => _loaded.Count;
        public static int sceneCountInBuildSettings => _build.Count;

        internal static int BuildIndex(string name) => _build.IndexOf(name);
        internal static string BuildName(int index) => _build[index];
        internal static bool IsLoaded(Scene s) => _loaded.Contains(s);
        internal static void ResetScenes() { _loaded.Clear(); _active = default; }

        public static Scene GetActiveScene()
        {
            if (!_active.IsValid()) { _active = new Scene { _handle = _nextHandle++, _name = "" }; _loaded.Add(_active); }
            return _active;
        }
        public static bool SetActiveScene(Scene scene)
        {
            // Accepts any scene and always returns true here; Unity returns false for a scene that
            // is not loaded.
            var old = _active; _active = scene; activeSceneChanged?.Invoke(old, scene); return true;
        }
        public static Scene GetSceneAt(int index) => _loaded[index];
        public static Scene GetSceneByName(string name) => _loaded.FirstOrDefault(s => s.name == name);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // An unknown name is added to the build list and loaded anyway in this stub, unlike
            // Unity, which logs an error and loads nothing for a scene missing from the build
            // settings.
            if (!_build.Contains(sceneName)) _build.Add(sceneName);
            var scene = new Scene { _handle = _nextHandle++, _name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in _loaded.ToList())
                {
                    foreach (var root in old.GetRootGameObjects()) Object.DestroyImmediate(root);
                    _loaded.Remove(old);
                    sceneUnloaded?.Invoke(old);
                }
                var previous = _active;
                _loaded.Add(scene);
                _active = scene;
                Time.LevelLoaded();
                activeSceneChanged?.Invoke(previous, scene);
            }
            else _loaded.Add(scene);
            if (StandInEngine.SceneContents.TryGetValue(sceneName, out var build)) build();
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The load is finished and the operation complete before this returns, where Unity
            // loads over later frames.
            LoadScene(sceneName, mode);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects()) Object.DestroyImmediate(root);
            _loaded.Remove(scene);
            sceneUnloaded?.Invoke(scene);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(GetSceneByName(name));
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject._scene = scene;
    }
}
