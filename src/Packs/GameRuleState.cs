/*
 * Answers rule conditions from the live game through one shared instance, which Begin restamps on
 * every call with a scene and a pack list. The player data is fetched at most once per rendered
 * frame, and the map area is cached per scene, so repeated rule checks within a frame reuse both.
 * Every caller gets the same object back, so a later Begin changes what an earlier holder reads.
 */
using System;
using System.Collections.Generic;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Packs
{
    /// <summary>
    /// The live game as a rule sees it. One shared instance, restamped by Begin; the player
    /// data is read once per frame.
    /// </summary>
    internal sealed class GameRuleState : IRuleState
    {
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Begin always fetches the player data.
        /// </summary>
        private int _frame = -1;
        private string _scene;
        private IReadOnlyList<PackInfo> _packs;
        private PlayerData _pd;
        private string _area;
        private string _areaScene;

        static readonly GameRuleState Shared = new GameRuleState();

        /// <summary>Stamps the shared state with the scene and the packs and returns it.</summary>
        public static GameRuleState Begin(string scene, IReadOnlyList<PackInfo> packs)
        {
            GameRuleState state = Shared;
            state._scene = scene ?? "";
            state._packs = packs;

            int frame = Time.frameCount;
            bool newFrame = frame != state._frame;
            if (newFrame)
            {
                state._frame = frame;
                var hero = GameBridge.Hero;
                state._pd = hero == null ? null : hero.playerData;
            }

            // The map's area, fetched on entering a scene and again each frame while it is unknown.
            if (!string.Equals(state._areaScene, state._scene, StringComparison.Ordinal) ||
                state._area == null && newFrame)
            {
                state._areaScene = state._scene;
                // Menu scenes have no area. Otherwise a null lookup keeps the previous area; when
                // that is null (after a menu or at start), the lookup is retried on each new
                // frame.
                state._area = GameBridge.IsMenuSceneName(state._scene)
                    ? null : GameBridge.SceneMapZone(state._scene) ?? state._area;
            }
            return state;
        }

        public string Scene => _scene;

        public string Crest => GameBridge.CrestId(_pd);

        public int Needle => GameBridge.NeedleLevel(_pd);


        public string Area => _area;

        public object PlayerData(string member) =>
            _pd == null ? null : PlayerDataCatalog.GetValue(_pd, member);

        public object Variable(string path) => RuleVariables.Read(path);

        public bool Mod(string owner, string name) => RuleMods.Read(owner, name);

        public bool PackEnabled(string name)
        {
            if (_packs == null) return false;
            foreach (PackInfo p in _packs)
            {
                // Only an enabled pack counts, matched by name ignoring case; without a pack list
                // the answer is false.
                if (p.IsEnabled &&
                    string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
