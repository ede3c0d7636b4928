/*
 * Works out where a dragged panel should dock on the stage and which game-drawn zones it would
 * cover. GameFrame fits a clamped-aspect frame and its 16:9 inner rect into the stage, and Zone
 * maps each 1920x1080 keep-clear entry into that space. Intent picks a wall from the cursor and
 * panel position. Slot or CornerSlot then scores candidate positions beside other panels and zones
 * and keeps the lowest. Overlap area drives both the covered-zone check and the scoring.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
    public static class KitDock
    {
        /// <summary>
        /// A wall becomes a candidate when the cursor is within EdgeBand of it or the panel rect
        /// reaches Overshoot past it.
        /// </summary>
        public const float EdgeBand = 120f, Overshoot = 40f;   // notch zone
        public const float Side = 20f, Foot = 40f, TopMin = 110f, Gap = 12f;
        public const float MidGap = 160f;   // free stretch between the two bottom zones

        private enum Ay { Frame, Top, Bottom }
        // Zones the game draws on top, in 1920x1080 stage pixels, each anchored
        // to the frame, its top edge or its bottom edge.
        private static readonly (float X, float Y, float W, float H, float Clear, Ay Ay)[] KeepClear =
        {
            (350f, 117f, 1220f, 300f, 3f, Ay.Frame),  // dialogue text
            (108f,  837f,  509f, 163f, 1f, Ay.Bottom),// NPC name tag, left
            (1303f, 837f,  509f, 163f, 1f, Ay.Bottom),// NPC name tag, right
            (0f,    0f,   760f, 232f, 2f, Ay.Top),    // game HUD
            (780f,  419f,  360f, 45f, 1f, Ay.Frame),  // flourish
        };

        // The rendered stage: 16:9 clamped to 16:10..~21.5:9. GameFrame is the
        // canvas rect of that frame, Zone one keep-clear pocket in canvas points.
        private const float ViewAspectMin = 16f/10f, ViewAspectMax = 2.3916667f;
        public static float StageW => Screen.width / GUIHelper.Scale;
        public static float StageH => Screen.height / GUIHelper.Scale;

        /// <summary>
        /// Both rects are centred in w by h. Aspects narrower than 16:10 keep the full width and
        /// letterbox; wider than the max keep full height and pillarbox. For 1440x1080, 1.33 clamps
        /// to 1.6, giving frame (0,90,1440,900) and inner 1440 by 810 at y 135.
        /// </summary>
        public static (Rect Frame, Rect Inner) GameFrame(float w, float h)
        {
            var screen = w / h;
            var clamped = Mathf.Clamp(screen, ViewAspectMin, ViewAspectMax);
            var fw = screen < clamped ? w : h * clamped;
            var fh = screen < clamped ? w / clamped : h;
            var iw = Mathf.Min(fw, fh * 16f / 9f);
            var ih = iw * 9f / 16f;
            return (new Rect((w - fw) * 0.5f, (h - fh) * 0.5f, fw, fh),
                    new Rect((w - iw) * 0.5f, (h - ih) * 0.5f, iw, ih));
        }

        private static Rect Zone(int i, float w, float h)
        {
            var z = KeepClear[i];
            var (frame, inner) = GameFrame(w, h);
            // p scales stage pixels by the inner rect's height. X is always measured from the
            // inner rect, and Y from the edge the entry is anchored to. A Bottom entry keeps its
            // distance to the frame floor: Y 837 at p 1 sits 243 above it.
            var p = inner.height / 1080f;
            var y = z.Ay == Ay.Top ? frame.y + z.Y * p
                  : z.Ay == Ay.Bottom ? frame.yMax - (1080f - z.Y) * p
                  : inner.y + z.Y * p;
            return new Rect(inner.x + z.X * p, y, z.W * p, z.H * p);
        }
        public static Rect KeepClearRect(int i = 0) => Zone(i, StageW, StageH);

        /// <summary>
        /// Indices 1 and 2 share a message; any index from 4 up, or below 0, gets the flourish
        /// text.
        /// </summary>
        public static string KeepClearWarning(int i) => i switch
        {
            0 => Util.Loc.T("covers the dialogue text"),
            1 or 2 => Util.Loc.T("covers the NPC name tag"),
            3 => Util.Loc.T("covers the game HUD"),
            _ => Util.Loc.T("covers the flourish"),
        };

        /// <summary>
        /// Rects that only touch a zone have zero overlap area and are not reported.
        /// </summary>
        public static List<int> CoveredZones(Rect r)
        {
            var hit = new List<int>();
            for (var i = 0; i < KeepClear.Length; i++)
                if (Overlap(r, Zone(i, StageW, StageH)) > 0f) hit.Add(i);
            return hit;
        }

        static float Overlap(Rect a, Rect b) =>
            Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.x, b.x)) *
            Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.y, b.y));

        /// What edge is the cursor trying to reach for: the nearest wall within its
        /// notch band, scored by distance.
        public static DockEdge Intent(Vector2 p, Rect r, float w, float h)
        {
            var best = DockEdge.None;
            var bestDist = float.MaxValue;
            // Strict less-than keeps the earlier candidate on a tie, so R beats L and both beat a
            // bottom corner at equal distance. With no candidate the result stays None.
            void Try(DockEdge e, float dist)
            {
                if (dist < bestDist) { best = e; bestDist = dist; }
            }
            if (p.x >= w - EdgeBand || r.xMax >= w + Overshoot) Try(DockEdge.R, w - p.x);
            if (p.x <= EdgeBand || r.x <= -Overshoot) Try(DockEdge.L, p.x);
            // The middle band is free; a bottom edge begins beyond it.
            if ((p.y >= h - EdgeBand || r.yMax >= h + Overshoot) &&
                Mathf.Abs(p.x - w * 0.5f) >= MidGap * 0.5f)
                Try(p.x < w * 0.5f ? DockEdge.BL : DockEdge.BR, h - p.y);
            return best;
        }

        public static Vector2 Slot(DockEdge edge, Rect at, List<Rect> panels, float w, float h)
        {
            // Only bottom corners leave here; any edge other than R takes the left-side path
            // below.
            if (edge is DockEdge.BL or DockEdge.BR) return CornerSlot(edge, at.width, at.height, panels, w, h);
            var right = edge == DockEdge.R;
            var pw = at.width; var ph = at.height;
            // Max is applied after Min, so a panel too tall for the room between TopMin and the
            // foot margin is pinned at TopMin.
            float ClampY(float by) => Mathf.Max(TopMin, Mathf.Min(h - Foot - ph, by));
            var zones = new List<(Rect R, float Clear)>();
            for (var i = 0; i < KeepClear.Length; i++) zones.Add((Zone(i, w, h), KeepClear[i].Clear));
            var all = new List<Rect>(panels);
            foreach (var z in zones) all.Add(z.R);
            // Start at the outer edge; panels and zones add candidates inward of it.
            var firstX = right ? w - Side - pw : Side;
            var xs = new HashSet<float> { firstX };
            foreach (var p in all)
            {
                // One candidate beside each obstacle on its inward side, kept only if it lies
                // between the home column and the far wall margin.
                var between = right ? p.x - Gap - pw : p.xMax + Gap;
                if (right ? between <= firstX && between >= Side
                          : between >= firstX && between <= w - Side - pw)
                    xs.Add(between);
            }
            var firstY = ClampY(at.y);
            // The clamped current top, the highest and lowest allowed tops, and tops just above
            // and below every obstacle.
            var ys = new HashSet<float> { firstY, ClampY(float.NegativeInfinity), ClampY(float.PositiveInfinity) };
            foreach (var p in all)
            {
                ys.Add(ClampY(p.y - Gap - ph));
                ys.Add(ClampY(p.yMax + Gap));
            }
            var best = new Vector2(firstX, firstY);
            var bestScore = float.MaxValue;
            foreach (var x in xs)
            foreach (var y in ys)
            {
                var r = new Rect(x, y, pw, ph);
                // Horizontal drift costs twice vertical drift. A 100 by 100 overlap adds 2000 for
                // a panel but only 300 for the dialogue zone.
                var score = Mathf.Abs(x - firstX) * 2f + Mathf.Abs(y - firstY);
                foreach (var p in panels) score += Overlap(r, p) * 0.2f;
                foreach (var z in zones) score += Overlap(r, z.R) * 0.01f * z.Clear;
                if (score < bestScore) { bestScore = score; best = new Vector2(x, y); }
            }
            return best;
        }

        /// Slot for a bottom-corner dock: near the floor or above a panel, scored
        /// on panel overlap only; keep-clear zones are not considered.
        static Vector2 CornerSlot(DockEdge edge, float pw, float ph, List<Rect> panels, float w, float h)
        {
            var left = edge == DockEdge.BL;
            float ClampX(float x) => Mathf.Max(Side, Mathf.Min(w - Side - pw, x));
            // Candidates must stay on their own half of the screen.
            bool InHalf(float x) => left ? x < w * 0.5f : x + pw > w * 0.5f;
            var xs = new HashSet<float>();
            var home = left ? Side : w - Side - pw;
            // If no x passes the half test, nothing is scored and the unclamped (home, bottom) is
            // returned.
            if (InHalf(ClampX(home))) xs.Add(ClampX(home));
            foreach (var p in panels)
            {
                var x = ClampX(left ? p.xMax + Gap : p.x - Gap - pw);
                if (InHalf(x)) xs.Add(x);
            }
            var bottom = h - Foot - ph;
            var ys = new HashSet<float> { bottom };
            foreach (var p in panels) { var y = p.y - Gap - ph; if (y >= TopMin && y <= bottom) ys.Add(y); }
            var best = new Vector2(home, bottom);
            var bestScore = float.MaxValue;
            foreach (var x in xs)
            foreach (var y in ys)
            {
                var r = new Rect(x, y, pw, ph);
                // Height above the floor costs twice horizontal drift, so the search prefers
                // staying low.
                var score = Mathf.Abs(x - home) + (bottom - y) * 2f;
                foreach (var p in panels) score += Overlap(r, p) * 0.2f;
                if (score < bestScore) { bestScore = score; best = new Vector2(x, y); }
            }
            return best;
        }
    }
}
