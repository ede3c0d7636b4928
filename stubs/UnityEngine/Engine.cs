// Stand-in for the Unity engine (host program, not rebuilt): the frame loop, time, the log,
// the application and the screen. StandInEngine is the stand-in's own handle for a host or a
// test: it ticks frames, and presses and releases keys.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInEngine
    {
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        public static float FrameSeconds { get; set; } = 1f / 60f;
        /// <summary>What a scene holds: built each time it loads, before sceneLoaded is raised.</summary>
        public static readonly Dictionary<string, Action> SceneContents = new Dictionary<string, Action>();

        internal static void DestroyLater(Object o) { lock (_pendingDestroy) _pendingDestroy.Add(o); }

        internal static IEnumerable<GameObject> Roots()
        {
            Object[] all;
            lock (Object.Live) all = Object.Live.ToArray();
            return all.OfType<GameObject>().Where(g => !g._destroyed && g.transform.parent == null);
        }

        /// <summary>Calls a message method (Awake, Update, OnEnable…) if the component has one.</summary>
        internal static void Call(Component c, string method, object arg = null, params object[] args)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // Only a message's own shape is called: no parameters, or the ones handed in.
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length <= Math.Max(1, args.Length));
                if (m == null) continue;
                try { m.Invoke(c, args.Length > 0 ? args : m.GetParameters().Length == 1 ? new[] { arg } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate, OnGUI, then destroys.</summary>
        public static void Tick()
        {
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            var behaviours = Roots().SelectMany(r => r.Descendants()).Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
            foreach (var b in behaviours.Where(b => !b._started && !b._destroyed)) { b._started = true; Call(b, "Start"); }
            foreach (var b in behaviours.Where(b => !b._destroyed && b.isActiveAndEnabled)) Call(b, "Update");
            foreach (var b in behaviours.Where(b => !b._destroyed && b.isActiveAndEnabled))
                foreach (var c in b._routines.ToList()) { c.Step(); if (c.Done) b._routines.Remove(c); }
            foreach (var b in behaviours.Where(b => !b._destroyed && b.isActiveAndEnabled)) Call(b, "LateUpdate");
            Camera.RenderAll();
            foreach (var s in Roots().SelectMany(r => r.Descendants()).SelectMany(g => g.components.OfType<AudioSource>()).ToList()) s.MixFrame(Time.unscaledDeltaTime);
            // OnGUI is called once per frame here; Unity calls it once for each GUI event, layout
            // and repaint included, so usually more than once a frame.
            foreach (var b in behaviours.Where(b => !b._destroyed && b.isActiveAndEnabled)) Call(b, "OnGUI");
            List<Object> doomed;
            lock (_pendingDestroy) { doomed = _pendingDestroy.ToList(); _pendingDestroy.Clear(); }
            // Objects passed to Destroy go at the end of the tick, after OnGUI; Unity destroys
            // them after the Update loop and before rendering.
            foreach (var o in doomed) o.DestroyNow();
            Input.EndFrame();
        }

        public static void Tick(int frames) { for (int i = 0; i < frames; i++) Tick(); }

        /// <summary>Holds a key down from the next frame on.</summary>
        public static void Press(KeyCode key) => Input.Press(key);
        public static void Release(KeyCode key) => Input.Release(key);
        /// <summary>Presses a key for one frame: down in the frame that ticks, up after it.</summary>
        public static void Tap(KeyCode key) { Press(key); Tick(); Release(key); Tick(); }

        /// <summary>Destroys every object: a fresh engine for the next run.</summary>
        public static void Reset()
        {
            foreach (var r in Roots().ToList()) r.DestroyNow();
            SceneManagement.SceneManager.ResetScenes();
            Input.ResetAll();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _real = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Same value as deltaTime in this stub; Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)_real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => _real.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - _levelLoad;
        private static float _levelLoad;
        internal static void LevelLoaded() => _levelLoad = time;
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * timeScale; time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    /// <summary>
    /// This Logger only stores its settings; Unity's Logger also has the Log methods that pass
    /// messages on to the handler.
    /// </summary>
    public class Logger : ILogger
    {
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public Logger(ILogHandler handler) { logHandler = handler; }
    }
    public interface ILogger { ILogHandler logHandler { get; set; } bool logEnabled { get; set; } LogType filterLogType { get; set; } }

    public static class Debug
    {
        /// <summary>
        /// Always false here; Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static ILogger unityLogger { get; } = new Logger(null);
        private static void Send(LogType type, object message, string stack = "")
        {
            Console.Error.WriteLine("[Unity " + type + "] " + message);
            Application.RaiseLog(message?.ToString() ?? "Null", stack, type);
        }
        public static void Log(object message) => Send(LogType.Log, message);
        public static void Log(object message, Object context) => Send(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Send(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Send(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Send(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Send(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Send(LogType.Error, message);
        public static void LogError(object message, Object context) => Send(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Send(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Send(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void Assert(bool condition) { }
        public static void Assert(bool condition, object message) { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, French = 14, German = 15, Italian = 21, Japanese = 22, Korean = 23, Portuguese = 28, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
        public static void Quit() => quitting?.Invoke();
        public static void SetFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }

        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; private set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        /// <summary>
        /// Does nothing in this stub; Unity opens the link with the system's handler.
        /// </summary>
        public static void OpenURL(string url) { }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution { public int width, height; public int refreshRate; public RefreshRate refreshRateRatio => new RefreshRate { numerator = (uint)refreshRate, denominator = 1 }; }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Fixed at 96 in this stub; Unity reports the display's dpi, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// Built from the window size with a fixed 60 Hz rate here; Unity reports the display's own
        /// current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }
}
