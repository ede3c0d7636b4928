using Stitchwork.Util;
using System;
using System.IO;
using System.Linq;

namespace Stitchwork.GUI
{
    /// <summary>What each tab still has to do, recomputed on a slow timer and logged when it changes</summary>
    internal static class PendingActions
    {
        /// <summary>
        /// Settled means nothing to do, Open means not yet decided, and Broken means a chosen value
        /// no longer works.
        /// </summary>
        internal enum Choice { Settled, Open, Broken }

        const int TabCount = 8;

        internal readonly struct Item
        {
            public readonly string Id, Title, Why;
            public Item(string id, string title, string why) { Id = id; Title = title; Why = why; }
        }

        static readonly System.Collections.Generic.List<Item>[] _byTab = NewLists();

        static System.Collections.Generic.List<Item>[] NewLists()
        {
            var a = new System.Collections.Generic.List<Item>[TabCount];
            for (var i = 0; i < TabCount; i++) a[i] = new System.Collections.Generic.List<Item>();
            return a;
        }

        /// <summary>
        /// Tab ids out of range give an empty list instead of throwing. Only tabs 0, 1 and 3 are
        /// ever filled.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<Item> For(int tabId)
            => tabId >= 0 && tabId < TabCount ? _byTab[tabId] : System.Array.Empty<Item>();

        /// <summary>Whether this tab still has something real to do</summary>
        internal static bool Any(int tabId) => For(tabId).Count > 0;

        internal static int Generation { get; private set; }

        static float _next;
        /// <summary>
        /// When nothing is pending on the first pass, the key equals this initial value, so nothing
        /// is logged and Generation stays at 0.
        /// </summary>
        static string _logged = "";

        internal static void Tick()
        {
            // recompute on a slow timer, once a second
            if (UnityEngine.Time.unscaledTime < _next) return;
            // Unscaled time keeps the recount running while the game's time scale is zero.
            _next = UnityEngine.Time.unscaledTime + 1f;

            // The same list instances are cleared and refilled, so a list returned by For changes
            // its contents at the next recompute.
            foreach (var l in _byTab) l.Clear();
            Packs(_byTab[0]);
            Dashboard(_byTab[1]);
            Text(_byTab[3]);

            // the key records the tab too, so a new item on another tab still logs
            var all = new System.Collections.Generic.List<string>();
            // The key looks like "0:changes, 1:working-folder". Generation only moves when this
            // string differs from the last one.
            for (var t = 0; t < TabCount; t++)
                foreach (var i in _byTab[t]) all.Add($"{t}:{i.Id}");
            var cur = string.Join(", ", all);
            if (cur == _logged) return;
            _logged = cur;
            Generation++;
            Plugin.Logger.LogInfo("[Pending] " + (cur.Length == 0 ? "none" : cur));
        }

        static void Packs(System.Collections.Generic.List<Item> into)
        {
            // Unsaved changes are only listed while the pack manager is hidden.
            if (CanvasPackManager.HasChanges && !CanvasPackManager.IsVisible)
                into.Add(new Item("changes", Loc.T("Changes"), Loc.T("Kept, not applied yet")));
        }

        /// <summary>True while the working folder is the install folder itself</summary>
        internal static bool OnFallback => string.Equals(
            System.IO.Path.GetFullPath(Plugin.BasePath), System.IO.Path.GetFullPath(Plugin.InstallPath),
            System.StringComparison.OrdinalIgnoreCase);

        internal static Choice WorkingFolder()
        {
            // With no config loaded, everything counts as settled, so nothing is listed.
            var c = Plugin.Config; if (c == null) return Choice.Settled;
            // A missing folder is reported as Broken before the fallback check, even on the
            // install folder.
            if (!System.IO.Directory.Exists(Plugin.BasePath)) return Choice.Broken;
            // The fallback stays open until the user keeps it.
            if (OnFallback) return c.WorkingFolderFallbackKept ? Choice.Settled : Choice.Open;
            // Either an explicit confirmation or any non-blank root path settles the folder.
            return c.WorkingFolderConfirmed || !string.IsNullOrWhiteSpace(c.WorkingRootPath) ? Choice.Settled : Choice.Open;
        }

        /// <summary>Either a program that opens or nothing at all. A deliberate "leave it off" counts as chosen, so a user who
        /// wants Edit to reveal in the file manager is not nagged after they say no once.</summary>
        internal static Choice ImageEditor()
        {
            var c = Plugin.Config; if (c == null) return Choice.Settled;
            var p = (c.ExternalImageEditor ?? "").Trim();
            // An empty editor path is Open until the user confirms leaving it off.
            if (p.Length == 0) return c.ImageEditorConfirmed ? Choice.Settled : Choice.Open;
            return IOUtil.IsEditorPath(p) ? Choice.Settled : Choice.Broken;
        }

        internal static Choice Target()
        {
            var c = Plugin.Config; if (c == null) return Choice.Settled;
            // A pack that resolves is settled; a configured path that no longer resolves is broken.
            if (Stitchwork.Packs.PushPull.ResolveTarget() != null) return Choice.Settled;
            // Order matters: a path that is set but no longer resolves is Broken, and only an
            // empty path can be skipped or left Open.
            if ((c.TargetPackPath ?? "").Length > 0) return Choice.Broken;
            return c.TargetPackSkipped ? Choice.Settled : Choice.Open;
        }

        /// <summary>Whether the pending surfaces are meant for a creator at all</summary>
        internal static bool ForCreator => Plugin.Config != null && Plugin.Config.CreatorTabs
            && Plugin.Config.Role != StitchworkConfig.Persona.Unset;

        static void Dashboard(System.Collections.Generic.List<Item> into)
        {
            var c = Plugin.Config; if (c == null || !c.CreatorTabs) return;
            if (c.Role == StitchworkConfig.Persona.Unset)
            {
                into.Add(new Item("role", Loc.T("Creator tools"), Loc.T("Tell Stitchwork whether you make skins")));
                // No further items are added until the role is set.
                return; // the rest are creator tooling; don't pile on until the question is answered
            }
            var folder = WorkingFolder();
            if (folder != Choice.Settled)
                into.Add(new Item("working-folder", Loc.T("Working folder"),
                    folder == Choice.Broken ? Loc.T("Folder not found")
                    : OnFallback ? Loc.T("A mod-manager update can delete the install folder.")
                    : Loc.T("Confirm where your files live")));
            var editor = ImageEditor();
            if (editor != Choice.Settled)
                into.Add(new Item("image-editor", Loc.T("Image editor"),
                    editor == Choice.Broken
                    ? string.Format(Loc.T("{0} not found"), System.IO.Path.GetFileName(c.ExternalImageEditor.Trim()))
                    : Loc.T("Pick the program Edit opens")));
            var target = Target();
            if (target != Choice.Settled)
                into.Add(new Item("target-pack", Loc.T("Target pack"),
                    target == Choice.Broken
                        ? string.Format(Loc.T("{0} is no longer installed"),
                            System.IO.Path.GetFileName(c.TargetPackPath.TrimEnd('/', '\\')))
                        : Loc.T("Push and Pull stay off until you pick a pack.")));
        }

        // ---- strings (Translations panel) --------------------------------------------------------------------------

        static string SeenFile(string code) => Path.Combine(Loc.UserLangDir, code + ".reviewed");

        /// <summary>Record which keys this review covered, so later drafts can be counted as new</summary>
        internal static void DraftsSeen(string code, System.Collections.Generic.List<string> keys)
        {
            // A failed write is only logged; the recount below still happens.
            try { Directory.CreateDirectory(Loc.UserLangDir); File.WriteAllLines(SeenFile(code), keys); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Plugin.Logger.LogWarning("[Pending] Cannot write " + SeenFile(code) + ": " + e.Message); }
            // Clearing the stamp forces a recount even when no file time has visibly changed, and
            // the zero deadline makes the next Tick run at once.
            _draftStamp = null;
            _next = 0f; // recount on the next tick
        }

        static string _draftStamp;
        static int _newDrafts;

        static void Text(System.Collections.Generic.List<Item> into)
        {
            // Reading "Unset" as "creator" would count the files as new before anyone answered the question
            if (!ForCreator) return;
            var code = Loc.ActiveCode;
            var seen = SeenFile(code);
            // no review recorded yet: nothing counts as new
            if (code == "en" || !File.Exists(seen)) return;
            // the stamp covers the review file and every table file, so a change to any of them recounts
            var stamp = code + "|" + File.GetLastWriteTimeUtc(seen).Ticks;
            foreach (var p in Loc.TableFiles(code)) stamp += "|" + File.GetLastWriteTimeUtc(p).Ticks;
            if (stamp != _draftStamp)
            {
                System.Collections.Generic.HashSet<string> seenKeys;
                // If the read fails, the stamp is left unchanged so the next tick tries again, and
                // no drafts item is added this tick.
                try { seenKeys = new System.Collections.Generic.HashSet<string>(File.ReadAllLines(seen), StringComparer.Ordinal); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
                // The stamp is stored only after a successful read, so a failed read is retried.
                _draftStamp = stamp;
                _newDrafts = 0;
                // Only Draft entries whose key was not recorded in the last review count, compared
                // ordinally.
                foreach (var e in LocFile.Read(code))
                    if (e.State == LocFile.State.Draft && !seenKeys.Contains(e.Key)) _newDrafts++;
            }

            if (_newDrafts > 0) into.Add(new Item("drafts", Loc.T("Interface drafts"),
                string.Format(Loc.T("{0} new since your last review"), _newDrafts)));
        }
    }

    /// <summary>What flies under the pick. One box: the object's picture, its name, a chip in the pick's color,
    /// and a short line of what it carries.</summary>
    internal sealed class PickCard : UnityEngine.MonoBehaviour
    {
        const float TextMax = 302f, Gap = 12f, TopKeep = 120f, Side = 16f;

        static PickCard _inst;
        UnityEngine.RectTransform _card, _notch, _shadow;
        UnityEngine.UI.Image _fill, _edge, _notchFill, _notchEdge, _chipBg, _swatch;
        UnityEngine.UI.RawImage _pic;
        UnityEngine.UI.Text _name, _chip, _raw, _stack;
        UnityEngine.GameObject _stackRow;
        UnityEngine.GameObject _footRow, _follow, _findColour;
        float _builtScale;

        internal static void Front(UnityEngine.Transform under)
        {
            // This does nothing before Ensure has built the card.
            if (_inst != null) Kit.KitOrder.KeepAbove(_inst.transform, under);
        }

        internal static void Ensure()
        {
            // Only one card is made, and only once a root canvas exists.
            if (_inst != null || FabricUI.RootCanvas == null) return;
            var g = new UnityEngine.GameObject("PickCard", typeof(UnityEngine.RectTransform));
            g.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // The root is stretched over the whole canvas, so zero anchors on the card, tail and
            // shadow mean the canvas's bottom-left corner.
            FabricUI.SetStretch((UnityEngine.RectTransform)g.transform, 0, 0, 0, 0);
            _inst = g.AddComponent<PickCard>();
            _inst.Build();
        }

        void Build()
        {
            _builtScale = GUIHelper.Scale;
            var bg = FabricUI.CreateRoundedSprite(FabricUI.SI(8), FabricUI.SI(20));
            var tint = new UnityEngine.Color(GUIHelper.ColTape.r, GUIHelper.ColTape.g, GUIHelper.ColTape.b, 0.94f);
            _shadow = Kit.KitParts.Layer(transform, "Shadow", Kit.KitSprites.SoftShadow(FabricUI.SI(8), FabricUI.SI(24)),
                                         new UnityEngine.Color(0, 0, 0, 0.55f)).rectTransform;

            // A small rotated square as the tail that points at the picked thing
            var n = new UnityEngine.GameObject("Notch", typeof(UnityEngine.RectTransform));
            n.transform.SetParent(transform, false);
            _notch = (UnityEngine.RectTransform)n.transform;
            _notch.anchorMin = _notch.anchorMax = UnityEngine.Vector2.zero;
            _notch.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            _notch.sizeDelta = new UnityEngine.Vector2(FabricUI.S(10f), FabricUI.S(10f));
            _notch.localEulerAngles = new UnityEngine.Vector3(0, 0, 45);
            _notchEdge = Kit.KitParts.Layer(_notch, "Edge", null, UnityEngine.Color.white);
            _notchFill = Kit.KitParts.Layer(_notch, "Fill", null, tint);
            // The fill is inset by one on every side so the Edge layer drawn behind it shows as an
            // outline.
            FabricUI.SetStretch(_notchFill.rectTransform, 1, 1, 1, 1);

            var go = FabricUI.CreateHorizontalGroup(transform, "Card", 10f, new UnityEngine.RectOffset(FabricUI.SI(8), FabricUI.SI(Gap), FabricUI.SI(8), FabricUI.SI(8)));
            ((UnityEngine.UI.HorizontalLayoutGroup)go.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>()).childAlignment = UnityEngine.TextAnchor.MiddleLeft;
            _card = (UnityEngine.RectTransform)go.transform;
            _card.anchorMin = _card.anchorMax = UnityEngine.Vector2.zero;
            // With a top-left pivot, anchoredPosition places the card's top-left corner.
            _card.pivot = new UnityEngine.Vector2(0, 1);
            var fit = go.AddComponent<UnityEngine.UI.ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
            _fill = go.AddComponent<UnityEngine.UI.Image>();
            _fill.sprite = bg; _fill.type = UnityEngine.UI.Image.Type.Sliced; _fill.color = tint; _fill.raycastTarget = false;
            _edge = FabricUI.AddBorder(go, UnityEngine.Color.white, 8, 1);

            // The held thing reads as the thing itself rather than a label for it, so the card shows the picture.
            var box = new UnityEngine.GameObject("Viewport", typeof(UnityEngine.RectTransform));
            box.transform.SetParent(go.transform, false);
            FabricUI.AddLayout(box, FabricUI.S(48f), FabricUI.S(48f), FabricUI.S(48f), FabricUI.S(48f), -1, -1, false);
            var field = box.AddComponent<UnityEngine.UI.Image>();
            field.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(10));
            field.type = UnityEngine.UI.Image.Type.Sliced; field.color = GUIHelper.ColBezel; field.raycastTarget = false;
            FabricUI.AddBorder(box, GUIHelper.ColBorderHi, 4, 1);
            var pg = new UnityEngine.GameObject("Picture", typeof(UnityEngine.RectTransform));
            pg.transform.SetParent(box.transform, false);
            _pic = pg.AddComponent<UnityEngine.UI.RawImage>();
            _pic.raycastTarget = false;
            var pr = _pic.rectTransform;
            pr.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            pr.anchorMin = pr.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            _swatch = Kit.KitParts.Layer(box.transform, "Swatch", FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8)), UnityEngine.Color.white);
            FabricUI.SetStretch(_swatch.rectTransform, FabricUI.S(6f), FabricUI.S(6f), FabricUI.S(6f), FabricUI.S(6f));
            FabricUI.AddBorder(_swatch.gameObject, new UnityEngine.Color(1, 1, 1, 0.18f), 3, 1);

            var lines = FabricUI.CreateVerticalGroup(go.transform, "Text", 3f);
            ((UnityEngine.UI.VerticalLayoutGroup)lines.GetComponent<UnityEngine.UI.VerticalLayoutGroup>()).childForceExpandWidth = false;
            _name = Kit.KitParts.Label(lines.transform, "", 15, GUIHelper.ColText);
            _name.fontStyle = UnityEngine.FontStyle.Bold;

            // one line of it: the chip stating the kind, then the little it carries
            var meta = Kit.KitParts.Row(lines.transform, "Meta", 6f);
            var chipBox = FabricUI.CreateHorizontalGroup(meta, "Chip", 0f, new UnityEngine.RectOffset(FabricUI.SI(6), FabricUI.SI(6), FabricUI.SI(1), FabricUI.SI(1)));
            _chipBg = chipBox.AddComponent<UnityEngine.UI.Image>();
            _chipBg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8));
            _chipBg.type = UnityEngine.UI.Image.Type.Sliced; _chipBg.raycastTarget = false;
            _chip = Kit.KitParts.Label(chipBox.transform, "", 12, UnityEngine.Color.white);
            _chip.fontStyle = UnityEngine.FontStyle.Bold;
            _raw = Kit.KitParts.Label(meta, "", 13, GUIHelper.ColFaint);

            // How many sit on this spot, and how to get at the rest
            _stackRow = Kit.KitParts.Row(lines.transform, "Stack", 0f).gameObject;
            _stack = Kit.KitParts.Label(_stackRow.transform, "", 12, GUIHelper.ColMuted);

            _footRow = Kit.KitParts.Row(lines.transform, "Foot", 4f).gameObject;

            // The object stays active so LateUpdate runs; the card itself starts hidden.
            gameObject.SetActive(true);
            Show(false);
        }

        void Show(bool on)
        {
            // This avoids toggling active state on every frame.
            if (_card.gameObject.activeSelf == on) return;
            _card.gameObject.SetActive(on); _notch.gameObject.SetActive(on); _shadow.gameObject.SetActive(on);
        }

        void LateUpdate()
        {
            if (!UnityEngine.Mathf.Approximately(_builtScale, GUIHelper.Scale))
            {
                // Everything was laid out at the old scale: throw the build away and lay up afresh.
                foreach (UnityEngine.Transform t in transform)
                { t.gameObject.SetActive(false); UnityEngine.Object.Destroy(t.gameObject); }
                // The rebuilt card has a fresh Foot row with no legend in it, so this forces the
                // legend block below to run again.
                _footGen = -1;
                Build();
            }
            Kit.KitOrder.KeepOnTop(transform); // a later panel can claim the top of the desk after we build
            if (!WorldPickMode.TryCard(out var card)) { Show(false); return; }
            Show(true);

            var tint = card.Color;
            _edge.color = new UnityEngine.Color(tint.r, tint.g, tint.b, 0.55f);
            _notchEdge.color = _edge.color;
            _chipBg.color = new UnityEngine.Color(tint.r, tint.g, tint.b, 0.14f);
            _chip.color = tint;
            // A swatch wins over the picture, and its alpha is forced to 1 so a transparent colour
            // still shows.
            _swatch.gameObject.SetActive(card.Swatch.HasValue);
            _pic.enabled = !card.Swatch.HasValue && card.Tex != null;
            if (card.Swatch.HasValue) { var s = card.Swatch.Value; s.a = 1; _swatch.color = s; }
            else if (card.Tex != null)
            {
                _pic.texture = card.Tex;
                _pic.uvRect = card.UV;
                // The whole sprite sits inside the box, so a thin strip or a little crest is seen rather than
                // cropped away, on either axis.
                var iw = UnityEngine.Mathf.Max(1f, card.UV.width * card.Tex.width);
                var ih = UnityEngine.Mathf.Max(1f, card.UV.height * card.Tex.height);
                var cap = FabricUI.S(42f);
                var s = UnityEngine.Mathf.Min(cap / iw, cap / ih);
                _pic.rectTransform.sizeDelta = new UnityEngine.Vector2(iw * s, ih * s);
            }

            var textMax = FabricUI.S(TextMax);
            FitText(_name, card.Label ?? "", textMax);
            _chip.text = card.Chip;
            _raw.gameObject.SetActive(!string.IsNullOrEmpty(card.Raw));
            if (!string.IsNullOrEmpty(card.Raw))
                FitText(_raw, card.Raw, UnityEngine.Mathf.Max(FabricUI.S(40f), textMax - _chip.preferredWidth - FabricUI.S(18f)));
            _stackRow.SetActive(card.Count > 1);
            if (card.Count > 1) _stack.text = string.Format(Util.Loc.T("{0} of {1} here · scroll for the ones behind"),
                                                            card.Index, card.Count);
            // The legend is rebuilt whenever the language changes.
            if (_footGen != Util.Loc.Generation)
            {
                _footGen = Util.Loc.Generation;
                foreach (UnityEngine.Transform t in _footRow.transform) { t.gameObject.SetActive(false); UnityEngine.Object.Destroy(t.gameObject); }
                _follow = Kit.KitLegend.Inline(_footRow.transform,
                    new Kit.KitHint(Util.Loc.T("The camera follows it"), Kit.KitInput.Key(Util.Loc.T("Ctrl")), Kit.KitInput.Plus, Kit.KitInput.Click),
                    12, GUIHelper.ColFaint, 6f).transform.parent.gameObject;
                _findColour = Kit.KitLegend.Inline(_footRow.transform,
                    new Kit.KitHint(Util.Loc.T("Find its color"), Kit.KitInput.Click),
                    12, GUIHelper.ColFaint, 6f).transform.parent.gameObject;
            }
            // Exactly one of the two hints shows, depending on the mode.
            _follow.SetActive(!card.ColourMode); _findColour.SetActive(card.ColourMode);

            // Placement below works in screen pixels with y measured down from the top, so "above"
            // means a smaller y; the result is flipped and turned into canvas units when it is
            // assigned. Multiplying a pixel value by scale gives canvas units, and dividing a
            // canvas size by scale gives pixels.
            var scale = FabricUI.RootCanvas.scaleFactor > 0 ? 1f / FabricUI.RootCanvas.scaleFactor : 1f;
            var tg = card.Target;
            // The target is clipped to the screen so that a partly off-screen object is centred on
            // its visible part.
            var clip = UnityEngine.Rect.MinMaxRect(UnityEngine.Mathf.Max(tg.xMin, 0), UnityEngine.Mathf.Max(tg.yMin, 0),
                                                   UnityEngine.Mathf.Min(tg.xMax, UnityEngine.Screen.width), UnityEngine.Mathf.Min(tg.yMax, UnityEngine.Screen.height));
            var w = _card.rect.width / scale; var h = _card.rect.height / scale;
            var margin = FabricUI.S(Side);
            // No room above, so it turns and sits below the thing instead.
            var maxX = UnityEngine.Mathf.Max(margin, UnityEngine.Screen.width - margin - w);
            var x = UnityEngine.Mathf.Clamp(clip.center.x - w * 0.5f, margin, maxX);
            var y = clip.y - FabricUI.S(Gap) - h;
            // The card flips below when its top would come within TopKeep of the top of the
            // screen.
            var below = y < FabricUI.S(TopKeep);
            if (below) y = clip.yMax + FabricUI.S(Gap);

            // With no room below either, the card follows the pointer instead.
            var mostly = below && y + h > UnityEngine.Screen.height - margin;
            if (mostly)
            {
                var ptr = card.Pointer;
                x = UnityEngine.Mathf.Clamp(ptr.x - w * 0.5f, margin, maxX);
                y = ptr.y - FabricUI.S(Gap) - h;
                // Above the pointer first, below it when there is no room.
                if (y < FabricUI.S(TopKeep)) y = ptr.y + FabricUI.S(33f);
                y = UnityEngine.Mathf.Clamp(y, margin, UnityEngine.Mathf.Max(margin, UnityEngine.Screen.height - margin - h));
            }
            _card.anchoredPosition = new UnityEngine.Vector2(x * scale, (UnityEngine.Screen.height - y) * scale);

            // The tail points at what it labels, so it joins the card's edge on the side that faces the spot.
            _notch.gameObject.SetActive(!mostly);
            // This keeps the tail at least 14 in from either end of the card.
            var nx = UnityEngine.Mathf.Clamp(clip.center.x, x + FabricUI.S(14f), x + w - FabricUI.S(14f));
            // When the card is below, the tail sits on its top edge; when above, on its bottom
            // edge.
            var ny = below ? y : y + h;
            _notch.anchoredPosition = new UnityEngine.Vector2(nx * scale, (UnityEngine.Screen.height - ny) * scale);

            // A soft shadow graphic, the card's size plus its reach on every side.
            var reach = FabricUI.S(24f);
            _shadow.anchorMin = _shadow.anchorMax = UnityEngine.Vector2.zero;
            _shadow.pivot = new UnityEngine.Vector2(0, 1);
            // The shadow is the card's size plus reach on every side. At scale 1, a 200x60 card
            // with a reach of 24 gives a 248x108 shadow.
            _shadow.sizeDelta = _card.rect.size + new UnityEngine.Vector2(2 * reach, 2 * reach);
            // pulled down a little so it reads as cast by a card sitting on the desk
            _shadow.anchoredPosition = _card.anchoredPosition + new UnityEngine.Vector2(-reach, reach - FabricUI.S(8f));
        }

        static void FitText(UnityEngine.UI.Text t, string s, float w)
        {
            // Shortened only when it is wider than allowed, then the layout width is capped.
            t.text = s;
            // The layout width is capped at the limit even when the text already fits.
            if (t.preferredWidth > w) Kit.KitText.Fit(t, s, w);
            FabricUI.AddLayout(t.gameObject, UnityEngine.Mathf.Min(t.preferredWidth, w), -1, -1, -1, -1, -1, false);
        }

        int _footGen = -1;
    }
}
