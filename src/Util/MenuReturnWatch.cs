using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.Util
{
    /// <summary>
    /// Keeps the last scene loads and unloads in the order they came, with their times, so a
    /// report of a stuck room or a return to the menu can say what led to it.
    /// </summary>
    internal static class MenuReturnWatch
    {
        private const int Kept = 12;
        private static readonly Queue<string> _loads = new Queue<string>();

        /// <summary>Called once from the start: records every scene load and unload from then on.</summary>
        internal static void Start()
        {
            SceneManager.sceneLoaded += (s, mode) => Note($"+{s.name}" + (mode == LoadSceneMode.Additive ? " (additive)" : ""));
            SceneManager.sceneUnloaded += s => Note($"-{s.name}");
        }

        private static void Note(string what)
        {
            if (_loads.Count == Kept) _loads.Dequeue();
            _loads.Enqueue($"{what} @{Time.realtimeSinceStartup:F1}s");
        }

        internal static string DescribeOrderedLoads() =>
            _loads.Count == 0 ? "scene loads: none seen" : "scene loads: " + string.Join(", ", _loads);
    }
}
