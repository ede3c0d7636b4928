using System;
using System.Collections.Generic;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Packs;

// The live game state rule sets read: scene, crest, needle level, area, player data, variables,
// mod flags and enabled packs. Begin refreshes the player data once per frame and the area once
// per scene change.
internal sealed class GameRuleState : IRuleState
{
    private string _scene;
    private IReadOnlyList<PackInfo> _packs;
    private PlayerData _pd;
    /// <summary>
    /// -1 so the first Begin always refreshes.
    /// </summary>
    private int _frame = -1;

    // One instance serves every read.
    private static readonly GameRuleState Shared = new();

    /// <summary>
    /// Returns the shared instance, so the state a caller holds changes with the next Begin.
    /// </summary>
    public static GameRuleState Begin(string scene, IReadOnlyList<PackInfo> packs)
    {
        var state = Shared;
        // A null scene is kept as "" so the ordinal comparison below works.
        state._scene = scene ?? "";
        state._packs = packs;

        int frame = Time.frameCount;
        // Player data is fetched at most once per frame however many rules read it.
        bool refresh = frame != state._frame;
        if (refresh)
        {
            state._frame = frame;
            var hero = GameBridge.Hero;
            state._pd = hero == null ? null : hero.playerData;
        }

        // Menus have no area; a scene without a known zone keeps the last one.
        if (!string.Equals(state._areaScene, state._scene, StringComparison.Ordinal) || (state._area == null && refresh))
        {
            state._areaScene = state._scene;
            state._area = GameBridge.IsMenuSceneName(state._scene) ? null : GameBridge.SceneMapZone(state._scene) ?? state._area;
        }

        return state;
    }

    public string Scene => _scene;
    public string Crest => GameBridge.CrestId(_pd);
    public int Needle => GameBridge.NeedleLevel(_pd);

    private string _area, _areaScene;
    public string Area => _area;

    /// <summary>
    /// Null when there is no hero.
    /// </summary>
    public object PlayerData(string member) => _pd == null ? null : PlayerDataCatalog.GetValue(_pd, member);

    // Reads a 'Type.member' path.
    public object Variable(string path) => RuleVariables.Read(path);

    // A flag a mod registered; an unknown or broken one reads as false.
    public bool Mod(string owner, string name) => RuleMods.Read(owner, name);

    public bool PackEnabled(string name)
    {
        // Only enabled packs count, names compared ignoring case.
        if (_packs == null) return false;
        foreach (var pack in _packs)
            if (pack.IsEnabled && string.Equals(pack.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
