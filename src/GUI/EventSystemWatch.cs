/*
 * Tracks which UnityEngine EventSystem is current, which pads are connected and which EventSystems
 * are awake, logging each of these only when it differs from the last value seen. Tick does the
 * work and is meant to be called over and over; the static fields keep the last-seen values
 * between calls. Several triggers (a scene change, a change in the enabled set, a change of the
 * current system, or the timer running out) reset _nextCensus to zero to force a rescan. Only on a
 * frame where something changed does Tick look up the game's system and check whether a different
 * system with navigation on is current.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using InControl;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Stitchwork.GUI
{
    /// <summary>
    /// Logs changes of the current EventSystem, of the connected pads and of the EventSystems awake in the
    /// scene, and warns once when a system other than the game's is current with navigation on. The lines go
    /// through Log.Verbose, so they show in the same timeline as the panel's wiring.
    /// </summary>
    internal static class EventSystemWatch
    {
        /// <summary>
        /// Last current system and its navigation flag; Tick compares against them so each change
        /// is logged once.
        /// </summary>
        private static EventSystem _current;
        /// <summary>
        /// Game system found by the last census; GameEventSystem uses it only when the private list
        /// cannot be read.
        /// </summary>
        private static EventSystem _censusGame;
        private static bool _currentNav;
        private static bool _started;
        /// <summary>
        /// Whether the last check found the phantom case; the warning fires only on a false-to-true
        /// transition.
        /// </summary>
        private static bool _phantom;
        /// <summary>
        /// Unscaled time of the next census: zero forces one on the next Tick, PositiveInfinity
        /// waits for a trigger.
        /// </summary>
        private static float _nextCensus;
        private static float _nextPads;
        /// <summary>
        /// Last logged census and pad lines, so identical results are not logged again.
        /// </summary>
        private static string _census = "";
        private static string _pads = "";
        private static int _censusScene;

        /// <summary>
        /// AccessTools.Field yields null when the field is absent; every use checks for null and
        /// falls back to the census. GetValue(null) reads it as a static field.
        /// </summary>
        private static readonly FieldInfo EnabledField =
            AccessTools.Field(typeof(EventSystem), "m_EventSystems");

        /// <summary>
        /// Snapshot of the enabled list without our own system, compared by reference.
        /// </summary>
        private static readonly List<EventSystem> _enabledSeen = new List<EventSystem>();

        internal static void Tick()
        {
            EventSystem now = EventSystem.current;
            bool nav = now != null && now.sendNavigationEvents;
            bool edge = false;
            int scene;

            // On the first call _started is false, so the initial state is always logged.
            if (!_started || now != _current || nav != _currentNav)
            {
                if (Log.VerboseEnabled)
                {
                    // The "was" part is added only when the system itself changed, not when just
                    // navigation toggled.
                    string was = _started && now != _current ? " (was " + Describe(_current) + ")" : "";
                    Log.Verbose("[ESWatch] current " + Describe(now) + was + "; Stitchwork holders: " + Holders()
                        + "; " + string.Format("scene '{0}'; frame {1}",
                            SceneManager.GetActiveScene().name, Time.frameCount));
                }

                _current = now;
                _currentNav = nav;
                _started = true;
                edge = true;
                if (EnabledField == null)
                {
                    // Without the private list the census is the only way to find the game's system
                    _nextCensus = 0f;
                }
            }

            if (Time.unscaledTime >= _nextPads)
            {
                // Unscaled time keeps polling going while timescale is zero; a pad plugged in just
                // after a poll shows up within ten seconds.
                _nextPads = Time.unscaledTime + 10f;
                string pads = string.Join(" | ", Input.GetJoystickNames());
                if (pads != _pads)
                {
                    _pads = pads;
                    Log.Verbose(string.Format("[ESWatch] pads: {0}; frame {1}",
                        pads.Trim(' ', '|').Length > 0 ? pads : "none", Time.frameCount));
                }
            }

            // A scene change schedules a rescan. Checked every frame, since the scene handle is cheap to read.
            scene = SceneManager.GetActiveScene().handle;
            if (scene != _censusScene)
            {
                _censusScene = scene;
                _nextCensus = 0f;
            }

            // With the private list the enabled set is the detector and the census runs only when it changes.
            // Without it the census runs every ten seconds and on scene loads.
            if (EnabledSetChanged())
            {
                _nextCensus = 0f;
                edge = true;
            }

            if (Time.unscaledTime >= _nextCensus)
            {
                // With the private list, the census then waits for a scene or set change; without
                // it, it repeats ten seconds later.
                _nextCensus = EnabledField != null ? float.PositiveInfinity : Time.unscaledTime + 10f;
                Census();
                edge = true;
            }

            // Quiet frames stop here, which skips the list scan and the phantom check.
            if (!edge)
            {
                return;
            }

            EventSystem game = GameEventSystem();
            // No warning is possible when no game system is known, and our own system never counts
            // as phantom.
            bool phantom = game != null && now != null && now != game && now != FabricUI.OwnEventSystem
                && now.sendNavigationEvents;

            if (phantom && !_phantom)
            {
                Plugin.Logger.LogWarning("[ESWatch] " + Describe(now)
                    + " is current with navigation on, not the game's EventSystem: " + string.Format(
                    "a controller can act by itself in the menus. Stitchwork holders: {0}; frame {1}",
                    Holders(), Time.frameCount));
            }

            // Stored even when false, so a later return to the phantom state warns again.
            _phantom = phantom;
        }

        private static void Census()
        {
            StringBuilder list = new StringBuilder();
            // Cleared first so a census that finds no game system does not keep a stale one.
            _censusGame = null;

            foreach (EventSystem e in Resources.FindObjectsOfTypeAll<EventSystem>())
            {
                if (e == null)
                {
                    continue;
                }

                // FindObjectsOfTypeAll also returns assets and prefabs outside any scene and
                // inactive objects; both are skipped.
                if (!e.gameObject.scene.IsValid() || !e.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (list.Length > 0)
                {
                    list.Append(", ");
                }

                list.Append(Describe(e));
                // Disabled components are listed but never chosen; if several qualify, the last
                // one found wins.
                if (!e.enabled)
                {
                    list.Append(" [component off]");
                }
                else if (IsGame(e))
                {
                    _censusGame = e;
                }
            }

            string line = list.Length > 0 ? list.ToString() : "none";
            // An unchanged line is not logged, but _censusGame has already been refreshed above.
            if (line == _census)
            {
                return;
            }

            _census = line;
            Log.Verbose(string.Format("[ESWatch] awake: {0}; frame {1}", line, Time.frameCount));
        }

        private static EventSystem GameEventSystem()
        {
            if (EnabledField == null || !(EnabledField.GetValue(null) is List<EventSystem> enabled))
            {
                return _censusGame;
            }

            foreach (EventSystem e in enabled)
            {
                // Returns the first enabled, active game system, or null if the readable list
                // holds none.
                if (e != null && e.isActiveAndEnabled && IsGame(e))
                {
                    return e;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the set of enabled EventSystems, our own excepted, has changed since the last call.
        /// </summary>
        private static bool EnabledSetChanged()
        {
            if (EnabledField == null || !(EnabledField.GetValue(null) is List<EventSystem> enabled))
            {
                // Without the list this reports no change, so the ten-second census timer drives
                // rescans instead.
                return false;
            }

            EventSystem own = FabricUI.OwnEventSystem;
            int others = 0;
            bool samePrefix = true;
            foreach (EventSystem e in enabled)
            {
                // The object cast compares references and bypasses Unity's overloaded equality.
                if ((object)e == own) { continue; }

                others += 1;
                // Order does not matter: with seen {A,B}, the list {B,A} counts as unchanged,
                // while {A,C} fails here because C is unseen.
                if (samePrefix && !Seen(e))
                {
                    samePrefix = false;
                }
            }

            if (samePrefix && others == _enabledSeen.Count)
            {
                return false;
            }

            // The snapshot is rebuilt only when a change was detected.
            _enabledSeen.Clear();
            foreach (EventSystem e in enabled)
            {
                if ((object)e != own)
                {
                    _enabledSeen.Add(e);
                }
            }

            return true;
        }

        private static bool Seen(EventSystem e)
        {
            foreach (EventSystem s in _enabledSeen)
            {
                if ((object)s == e) { return true; }
            }
            return false;
        }

        private static bool IsGame(EventSystem e)
        {
            // The game's system is recognised by its HollowKnightInputModule component.
            return e.GetComponent<HollowKnightInputModule>() != null;
        }

        private static string Describe(EventSystem e)
        {
            if (e == null)
            {
                return "none";
            }

            // Falls back to any attached module when none is current yet.
            BaseInputModule module = e.currentInputModule != null ? e.currentInputModule
                : e.GetComponent<BaseInputModule>();
            return "'" + PathOf(e.transform) + "' (" + (module != null ? module.GetType().Name : "no module")
                + ", navigation " + (e.sendNavigationEvents ? "on" : "off") + ")";
        }

        /// <summary>
        /// The object's name with up to three of its parents in front of it.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string path = t.name;
            // Keeps at most three ancestors, so Root/A/B/C/ES is shown as A/B/C/ES.
            for (int i = 0; i < 3 && t.parent != null; i++)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        private static string Holders()
        {
            // Lists FabricUI.EsHolders, or "none" when the joined text is empty.
            string joined = string.Join(", ", FabricUI.EsHolders);
            return joined.Length > 0 ? joined : "none";
        }
    }
}
