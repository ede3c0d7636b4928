/*
 * Draws the docking hints on one lazily built layer under the root canvas: four glowing saber
 * strips along the walls and bottom corners, a ghost outline at the proposed slot, and hatched
 * warnings over covered keep-clear zones. Ensure builds the layer once. Show positions and colours
 * everything from stage-point rects and fades the target saber up. Hide fades and hides without
 * destroying anything. Warning objects are pooled in _warnings, and MakeWarning grows the pool as
 * more zones are covered.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    // One persistent layer for the dock hints: edge sabers, the slot ghost and
    // the keep-clear warnings.
    public static class KitDockOverlay
    {
        static GameObject _layer;
        /// <summary>
        /// Indexed in the same order as SaberEdges and the drawn rects in Show.
        /// </summary>
        static readonly Saber[] _sabers = new Saber[4];
        static Image _ghostFill, _ghostEdge;

        private static readonly DockEdge[] SaberEdges = { DockEdge.L, DockEdge.R, DockEdge.BL, DockEdge.BR };

        public static void Show(DockEdge target, Rect slot, Color light, Transform under, List<int> covered)
        {
            Ensure();
            _layer.SetActive(true);
            // Below its panel, above the rest.
            if (under != null && under.parent == _layer.transform.parent)
            {
                // Moving the layer last and then the panel last leaves the layer directly beneath
                // the panel. This only happens when both share a parent.
                _layer.transform.SetAsLastSibling();
                under.SetAsLastSibling();
            }
            var w = KitDock.StageW;
            var h = KitDock.StageH;
            const float mid = KitDock.MidGap * 0.5f;
            // Left and right walls, then the two bottom strips either side of the
            // free middle gap.
            Rect[] drawn =
            {
                new Rect(0, 0, CoreW, h), new Rect(w - CoreW, 0, CoreW, h),
                new Rect(0, h - CoreW, w * 0.5f - mid, CoreW),
                new Rect(w * 0.5f + mid, h - CoreW, w * 0.5f - mid, CoreW),
            };
            // Each saber gets three copies of its strip rect: the core exactly, the near halo
            // padded 10 and the far glow padded 40 on every side. The halos take their colour from
            // light at fixed alphas.
            for (var i = 0; i < 4; i++)
            {
                var s = _sabers[i];
                PlaceStage(s.Core.rectTransform, drawn[i], 0);
                PlaceStage(s.Near.rectTransform, drawn[i], NearPad);
                PlaceStage(s.Far.rectTransform, drawn[i], FarPad);
                s.Near.color = new Color(light.r, light.g, light.b, 0.7f);
                s.Far.color = new Color(light.r, light.g, light.b, 0.32f);
                // The target edge's saber fades toward full opacity and the others toward 0.12, so
                // every wall stays faintly visible; with None, all sabers stay dim.
                s.Alpha.To(SaberEdges[i] == target ? 1f : 0.12f, 0.12f, KitEase.Out, 0f);
            }
            var show = target != DockEdge.None;
            _ghostFill.gameObject.SetActive(show);
            _ghostEdge.gameObject.SetActive(show);
            if (show)
            {
                PlaceStage(_ghostFill.rectTransform, slot, 0);
                PlaceStage(_ghostEdge.rectTransform, slot, 0);
                _ghostFill.color = new Color(light.r, light.g, light.b, 0.06f);
                _ghostEdge.color = new Color(light.r, light.g, light.b, 0.75f);
                _ghostEdge.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
            }
            // Every pooled warning is hidden first, so entries left from an earlier call with more
            // covered zones do not linger.
            foreach (var (go, _) in _warnings) go.SetActive(false);
            if (covered == null) return;
            for (var i = 0; i < covered.Count; i++)
            {
                // The pool grows one entry at a time and is never shrunk; covered zone i reuses
                // the i-th entry.
                if (_warnings.Count <= i) _warnings.Add(MakeWarning());
                var (go, text) = _warnings[i];
                go.SetActive(true);
                var z = KitDock.KeepClearRect(covered[i]);
                PlaceStage(go.transform as RectTransform, z, 0);
                // The label width is the zone width minus 44 stage points, scaled by
                // GUIHelper.Scale and kept at least 1.
                KitText.Fit(text, KitDock.KeepClearWarning(covered[i]), Mathf.Max(1, (z.width - 24f - 20f) * GUIHelper.Scale));
            }
        }

        public static void Hide()
        {
            // Nothing to hide before Show has built the layer. The layer itself stays active, and
            // the sabers fade out rather than vanish.
            if (_layer == null) return;
            foreach (var s in _sabers) s.Alpha.To(0f, 0.12f, KitEase.Out, 0f);
            _ghostFill.gameObject.SetActive(false);
            _ghostEdge.gameObject.SetActive(false);
            foreach (var (go, _) in _warnings) go.SetActive(false);
        }

        /// Canvas coordinates have Y down; UI space has Y up.
        static void PlaceStage(RectTransform rt, Rect r, float pad)
        {
            // Anchors and pivot sit at the top-left, so the position is the rect's top-left corner
            // with Y negated. pad grows the rect on all sides. For example, a 4-wide strip at x 0
            // with pad 10 and scale 1 becomes 24 wide, placed at x -10 and y +10.
            var k = GUIHelper.Scale;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2((r.width + pad * 2) * k, (r.height + pad * 2) * k);
            rt.anchoredPosition = new Vector2((r.x - pad) * k, -(r.y - pad) * k);
        }

        private const float CoreW = 4f, NearPad = 10f, FarPad = 40f;

        static readonly Color WarnEdge = new Color(0.925f, 0.42f, 0.569f, 0.9f);
        static readonly Color WarnFill = new Color(0.8f, 0.2f, 0.4f, 0.24f);
        static readonly Color WarnText = new Color(0.949f, 0.655f, 0.745f, 1f);
        static readonly List<(GameObject Go, Text Warn)> _warnings = new List<(GameObject, Text)>();

        sealed class Saber
        {
            public Image Core, Near, Far;
            public KitValue Alpha;
        }

        static void Ensure()
        {
            // Unity's overloaded equality reports a destroyed layer as null, so a destroyed layer
            // is rebuilt. The pool is cleared because MakeWarning parented its objects to the old
            // layer.
            if (_layer != null) return;
            _warnings.Clear();
            _layer = new GameObject("KitDockOverlay", typeof(RectTransform));
            _layer.transform.SetParent(FabricUI.RootCanvas.transform, false);
            FabricUI.SetStretch(_layer.GetComponent<RectTransform>());
            var halo = KitSprites.Glow(FabricUI.SI(21));
            var ghost = KitSprites.Glow(FabricUI.SI(81));
            var core = FabricUI.CreateRoundedSprite(FabricUI.SI(2), FabricUI.SI(8));
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject($"Saber{i}", typeof(RectTransform));
                go.transform.SetParent(_layer.transform, false);
                FabricUI.SetStretch(go.GetComponent<RectTransform>());
                var group = go.AddComponent<CanvasGroup>();
                // Turning off raycast blocking means the strips never catch pointer events.
                group.blocksRaycasts = false;
                // Far, Near and Core are added in that order, so the core is drawn over its halos.
                var s = new Saber
                {
                    Far = KitParts.Layer(go.transform, "Far", ghost, Color.white, false, false),
                    Near = KitParts.Layer(go.transform, "Near", halo, Color.white, false, false),
                    Core = KitParts.Layer(go.transform, "Core", core, Color.white, false, false),
                };
                s.Core.color = GUIHelper.ColLampCore;
                // Alpha drives the CanvasGroup, fading the whole saber at once. The null check
                // covers a group destroyed while a fade is running.
                s.Alpha = new KitValue(0f, a => { if (group != null) group.alpha = a; });
                _sabers[i] = s;
            }
            _ghostFill = KitParts.Layer(_layer.transform, "GhostFill", FabricUI.CreateRoundedSprite(FabricUI.SI(NearPad), FabricUI.SI(32)), Color.white, false, false);
            _ghostEdge = KitParts.Layer(_layer.transform, "GhostEdge", KitAssets.Frame("ghost-frame"), Color.white, false, false);
            // Tiled with no centre fill, the ghost edge draws only the frame border.
            _ghostEdge.type = Image.Type.Tiled;
            _ghostEdge.fillCenter = false;
            _ghostFill.gameObject.SetActive(false);
            _ghostEdge.gameObject.SetActive(false);
        }

        static (GameObject Go, Text Warn) MakeWarning()
        {
            var go = new GameObject("CoverWarning", typeof(RectTransform));
            go.transform.SetParent(_layer.transform, false);
            // The hatch paints the covered zone; the plate inside carries the label.
            var fill = go.AddComponent<Image>();
            fill.sprite = KitAssets.Pattern("stripe-diag");
            // Tiling is set only when the pattern loaded; otherwise the fill is a plain tinted
            // rect.
            if (fill.sprite != null) { fill.type = Image.Type.Tiled; fill.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier; }
            fill.color = WarnFill;
            fill.raycastTarget = false;
            var edge = KitParts.Layer(go.transform, "Edge", KitAssets.Frame("ghost-frame"), Color.white, false, false);
            edge.type = Image.Type.Tiled;
            edge.fillCenter = false;
            edge.color = WarnEdge;
            edge.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
            FabricUI.SetStretch(edge.rectTransform);
            var plate = FabricUI.CreateHorizontalGroup(go.transform, "Plate", 0f, new RectOffset(FabricUI.SI(NearPad), FabricUI.SI(NearPad), FabricUI.SI(3), FabricUI.SI(3)));
            var rt = plate.transform as RectTransform;
            // The plate is centred in the zone and sized to its label by the ContentSizeFitter.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            var fit = plate.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var t = plate.AddComponent<Image>();
            t.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(NearPad));
            t.type = Image.Type.Sliced;
            t.color = new Color(0.031f, 0.031f, 0.035f, 0.82f);
            t.raycastTarget = false;
            FabricUI.AddBorder(plate, new Color(WarnEdge.r, WarnEdge.g, WarnEdge.b, 0.55f), 4, 1);
            // Starts empty; Show fills and fits the text for each covered zone.
            var label = KitParts.Label(plate.transform, "", 16, WarnText, false);
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;
            return (go, label);
        }
    }
}
