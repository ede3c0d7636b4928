using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI
{
  /// <summary>Records what a reload changed and shows one summary toast for it, plus the outcome
  /// of the pack and dump tools. The toast is drawn on screen, not in the log.</summary>
  internal static class ReloadToast
  {
    public enum Kind
    {
      Sprite,
      Atlas,
      T2D,
      Audio,
      Text,
      Font
    }

    /// <summary>Whether a sprite really changed. A fact we can check, not a guess from the
    /// write time.</summary>
    internal enum Mark
    {
      /// <summary>
      /// The pack tools reuse these marks to flag their rows: NotDrawn for a file that failed,
      /// Drawn for one written, and Added and Removed for rescans.
      /// </summary>
      Unchecked, // not a sprite, so we do not know and say nothing
      Drawn,     // in a sprite collection and shown this cycle
      NotDrawn,  // the name is wrong, or the folder is not the one the pack uses: nothing changed on screen
      Added,     // a pack folder a rescan found
      Removed,   // a pack folder gone since the last scan
      Clear,     // no mark: the row keeps the mark's empty slot
    }

    /// <summary>
    /// Both dictionaries are only read or changed under this lock, in Record, Quiet and the two
    /// flushes.
    /// </summary>
    static readonly object _lock = new object();
    static readonly Dictionary<Kind, List<(string Name, string Sprite)>> _changed = new Dictionary<Kind, List<(string, string)>>();
    // Files the cleaner writes itself, until this so we do not report our own work back to the user as a change from outside.
    static readonly Dictionary<string, long> _quiet = new Dictionary<string, long>();
    const long QuietMs = 15000;
    /// <summary>
    /// Deadlines are milliseconds on a Stopwatch started with the class, so a change to the wall
    /// clock neither stretches nor cuts the window. A Quiet at 2000 ms holds reloads of that file
    /// back until 17000 ms.
    /// </summary>
    static readonly Stopwatch QuietClock = Stopwatch.StartNew();
    private static Color Lamp(int tab) => GUIHelper.TabIdentity[tab].ink;

    private static Color Graphics => Lamp(2);

    public static void Record(Kind kind, string fullPath, string spriteName = null)
    {
      lock (_lock)
      {
        // Quiet and Record both go through QuietKey, so one file matches even when the two calls
        // spell its path differently. A lapsed entry is simply passed over, and a later Quiet for
        // the same file moves its deadline.
        if (_quiet.TryGetValue(QuietKey(fullPath), out var until) && QuietClock.ElapsedMilliseconds < until)
          return; // our own clean: the reload that followed it is one change, not two

        if (!_changed.TryGetValue(kind, out var list))
          _changed[kind] = list = new List<(string, string)>();
        var name = Path.GetFileName(fullPath);
        // Rows are keyed by file name alone. A file reloaded twice before a flush shows once, and
        // the sprite name from its first Record is the one checked.
        if (!list.Exists(f => f.Name == name)) list.Add((name, spriteName));
      }
    }

    /// <summary>Mark a file our own cleaner is about to write, so the reload it causes is not
    /// reported as a change for a while.</summary>
    public static void Quiet(string fullPath)
    {
      lock (_lock) _quiet[QuietKey(fullPath)] = QuietClock.ElapsedMilliseconds + QuietMs;
    }
    /// <summary>
    /// GetFullPath resolves a relative path, and the lower-casing makes the match ignore case.
    /// </summary>
    static string QuietKey(string path) => Path.GetFullPath(path).ToLowerInvariant();

    /// <summary>Ask for the sprite summary once the current reload is done.</summary>
    public static void ArmSpriteFlush() => _spriteFlushPending = true;
    static bool _spriteFlushPending;

    /// <summary>Held back while a reload is still rebuilding sliced meshes, so the toast checks what
    /// was drawn after the change rather than racing it.</summary>
    public static void TickSpriteFlush()
    {
      // The flag stays set for as many ticks as the sliced rebuild takes, and the summary runs on
      // the first tick after it.
      if (!_spriteFlushPending || SpriteLoader.IsReloadingSliced) return;
      // Cleared before the flush, so an Arm that comes while SpriteFlush runs is kept for the next
      // tick.
      _spriteFlushPending = false;
      SpriteFlush();
    }

    /// <summary>The dev watch reloaded sprites: say whether each really got on screen this cycle.
    /// One name can be an override in any number of collections, so what was drawn is the check,
    /// not the name.</summary>
    static void SpriteFlush()
    {
      List<(string Name, string Sprite)> changed = new List<(string, string)>();
      lock (_lock)
      {
        // The lists are taken and dropped under the lock. A Record that comes after this starts a
        // new list for the next summary, so it is neither lost nor counted twice.
        if (_changed.TryGetValue(Kind.Sprite, out var s)) { changed.AddRange(s); _changed.Remove(Kind.Sprite); }
        // atlas pages write the sprites they hold: they go through here so the toast can name
        // them rather than just saying a page changed
        if (_changed.TryGetValue(Kind.Atlas, out var a)) { changed.AddRange(a); _changed.Remove(Kind.Atlas); }
      }
      // An armed flush with nothing recorded, for instance when every reload was held back by
      // Quiet, shows no toast.
      if (changed.Count == 0) return;

      int checkable = 0, missing = 0;
      var rows = new List<(string Name, Mark Mark)>();
      foreach (var (name, sprite) in changed)
      {
        var mark = Mark.Unchecked;
        // Rows without a sprite name stay Unchecked and do not count as checkable. A reload of
        // only such files is reported as Applied.
        if (sprite != null)
        {
          checkable++; // one loaded as an override: whether it was drawn tells us if it took
          mark = SpriteLoader.WasSpriteDrawnThisCycle(sprite) ? Mark.Drawn : Mark.NotDrawn;
          if (mark == Mark.NotDrawn) missing++;
        }
        rows.Add((name, mark));
      }

      // The names that did not take go first, so cutting to three still leaves the ones to act on.
      var lead = rows.FindAll(r => r.Mark == Mark.NotDrawn);
      // FindAll keeps list order, so each group stays in the order it was recorded.
      lead.AddRange(rows.FindAll(r => r.Mark != Mark.NotDrawn));
      rows = lead;

      var t = new Toast { Tag = Loc.T("SPRITES"), Lamp = Graphics };
      // The checkable guard matters: with nothing checkable, missing and checkable are both 0 and
      // would otherwise read as Not applied. With 3 checked, 3 missing gives Not applied and 1
      // missing gives Partly applied.
      if (checkable > 0 && missing == checkable)
      {
        // Nothing we looked at reached the screen, so the word would be wrong to show.
        t.Title = Loc.T("Not applied");
        t.Verdict = GUIHelper.ColDangerText;
      }
      else if (missing > 0)
      {
        t.Title = Loc.T("Partly applied");
        t.Verdict = GUIHelper.ColWarn;
      }
      else
      {
        t.Title = Loc.T("Applied");
        t.Verdict = GUIHelper.ColConfirmText;
      }
      AddFiles(t, rows);
      if (missing > 0)
      {
        t.Why = Loc.T("Not drawn: the name or folder is wrong, or that collection is not loaded in this scene.");
        t.Seconds = 8f;
      }
      Show(t);
    }

    /// <summary>Reloaded audio, text, font or texture files: kind, filenames and the tab lamp say everything.</summary>
    public static void Flush(Kind kind)
    {
      List<(string Name, string Sprite)> list;
      lock (_lock)
      {
        // A kind never recorded since the last flush shows nothing.
        if (!_changed.TryGetValue(kind, out list)) return;
        _changed.Remove(kind);
      }
      if (list.Count == 0) return;

      // Every kind not listed, T2D included, takes the T2D tag and the graphics lamp.
      var (tag, lamp) = kind switch
      {
        Kind.Audio => (Loc.T("AUDIO"), Lamp(5)),
        Kind.Text => (Loc.T("TEXT"), Lamp(3)),
        Kind.Font => (Loc.T("FONT"), Lamp(3)),
        _ => (Loc.T("T2D"), Graphics),
      };

      var t = new Toast { Title = Loc.T("Reloaded"), Verdict = GUIHelper.ColConfirmText, Tag = tag, Lamp = lamp };
      var rows = new List<(string Name, Mark Mark)>();
      foreach (var item in list) rows.Add((item.Name, Mark.Unchecked));
      AddFiles(t, rows);
      Show(t);
    }
    private static void AddFiles(Toast t, List<(string Name, Mark Mark)> rows)
    {
      // With 5 rows, three are shown and More is 2. With 2 rows, Max keeps More at 0.
      for (int i = 0; i < rows.Count && i < MaxRows; i++) t.Files.Add(rows[i]);
      t.More = Mathf.Max(0, rows.Count - MaxRows);
    }

    const int MaxRows = 3;
    const float ShowSeconds = 4f, LongSeconds = 8f;

    private static void Show(Toast t)
    {
      // Only the latest toast is kept: a new one replaces whatever is up.
      Current = t;
      // The number changes on every Show, so the view can tell a new toast from the one it already
      // has.
      Version++;
      ReloadToastView.Ensure();
    }

    /// <summary>One toast: its texts, colours, file rows, where it sits and how long it stays up.</summary>
    internal sealed class Toast
    {
      public string Title, Tag, Why, Counts, Line;
      public Color Verdict, Lamp;
      public readonly List<(string Name, Mark Mark)> Files = new List<(string, Mark)>();
      public int More;
      public float Seconds = ShowSeconds;
      public Place Place = Place.BottomCentre;
    }

    internal static Toast Current { get; private set; }
    internal static int Version { get; private set; }

    internal enum Place { BottomCentre, TopRight }


    /// <summary>The one summary of a canvas compile, on screen, so the player does not have to go
    /// and find the log.</summary>
    public static void ShowCompileResult(string clipName, List<AnimCanvasCompile.FrameOutcome> outcomes)
    {
      // A warning colour only when there is something to say about it. Everything else stays calm.
      string Num(int n, bool warn) =>
        $"<b><color=#{ColorUtility.ToHtmlStringRGB(warn ? GUIHelper.ColWarn : GUIHelper.ColText)}>{n}</color></b>";

      var t = new Toast { Tag = Loc.T("CANVAS"), Lamp = Graphics };
      if (outcomes == null || outcomes.Count == 0)
      {
        t.Title = string.Format(Loc.T("Not compiled: {0}"), clipName);
        t.Verdict = GUIHelper.ColDangerText;
        t.Why = Loc.T("No workspace or sidecar for this clip. The log has the details.");
        t.Seconds = LongSeconds;
        Show(t);
        return;
      }

      int written = 0, unchanged = 0, rejected = 0;
      string firstDetail = null;
      foreach (var o in outcomes)
      {
        // Any kind other than these three counts as skipped, and the Detail of the first one
        // becomes the Why.
        if (o.Kind == "inbounds" || o.Kind == "spill") written++;
        else if (o.Kind == "unchanged") unchanged++;
        else { rejected++; if (firstDetail == null) firstDetail = o.Detail; }
      }

      t.Title = string.Format(Loc.T("Compiled: {0}"), clipName);
      // Any skipped frame wins over written ones. A run where every frame was unchanged gets the
      // muted colour.
      t.Verdict = rejected > 0 ? GUIHelper.ColWarn : written > 0 ? GUIHelper.ColConfirmText : GUIHelper.ColMuted;
      t.Counts = string.Format(Loc.T("{0} written · {1} unchanged · {2} skipped"),
        Num(written, false), Num(unchanged, false), Num(rejected, rejected > 0));

      // The first reason a frame was skipped, on a line of its own, cut to fit.
      if (firstDetail != null)
      {
        // Anything over 96 characters becomes its first 95 plus the ellipsis. A 120-character
        // reason shows as 96.
        t.Why = firstDetail.Length > 96 ? firstDetail.Substring(0, 95) + "…" : firstDetail;
        t.Seconds = LongSeconds;
      }
      Show(t);
    }

    /// <summary>The dump's numbers, still up when you get back, instead of scrolling past in the log at a level
    /// most people keep hidden. It is deliberately one line under the title: the result is the point.</summary>
    public static void ShowTextDump(DialogueHandler.TextDumpResult r)
    {
      string N(int n) =>
        $"<b><color=#{ColorUtility.ToHtmlStringRGB(GUIHelper.ColText)}>{n:N0}</color></b>";

      var t = new Toast { Tag = Loc.T("DUMP"), Lamp = Lamp(6) };
      t.Counts = string.Format(Loc.T("{0} languages · {1} sheets · {2} entries · {3} s"),
        N(r.Languages), N(r.Sheets), N(r.Entries), (r.Ms / 1000f).ToString("0.0"));
      if (r.Error != null)
      {
        t.Title = Loc.T("Text dump stopped");
        t.Verdict = GUIHelper.ColDangerText;
        t.Why = r.Error.Length > 96 ? r.Error.Substring(0, 95) + "…" : r.Error;
        t.Seconds = LongSeconds;
      }
      else
      {
        t.Title = Loc.T("Text dumped");
        t.Verdict = GUIHelper.ColConfirmText;
        t.Line = Loc.T("In Dumps/Text/ in your working folder.");
      }
      Show(t);
    }

    /// <summary>The gesture cannot open Stitchwork here. Say so in its place rather than letting it do
    /// nothing.</summary>
    public static void ShowRefused(string why, Place place = Place.BottomCentre)
    {
      Show(new Toast { Title = Loc.T("Stitchwork stays closed"), Verdict = GUIHelper.ColWarn,
                       Tag = Loc.T("KEYS"), Lamp = Lamp(0),
                       Line = why, Place = place });
    }

    /// <summary>The full dump refused to start: say why.</summary>
    public static void ShowDumpRefused(string why)
    {
      Show(new Toast { Title = Loc.T("Full dump not started"), Verdict = GUIHelper.ColWarn,
                       Tag = Loc.T("DUMP"), Lamp = Lamp(6), Line = why });
    }

    /// <summary>The camera tools started, stopped or could not start: say so, and why.</summary>
    public static void ShowCamera(string title, string line)
    {
      Show(new Toast { Title = title, Verdict = GUIHelper.ColMuted, Tag = Loc.T("CAMERA"), Lamp = Lamp(1), Line = line });
    }

    /// <summary>The screen is a size the layout was not made for: say so, and what still works.</summary>
    public static void ShowScreenSize(string size)
    {
      Show(new Toast {
        Title = Loc.T("Unusual screen size"),
        Verdict = GUIHelper.ColWarn,
        Tag = Loc.T("SCREEN"),
        Lamp = Lamp(7),
        Line = string.Format(Loc.T(
          "Stitchwork is laid out for landscape screens 720 px tall and up. At {0}, parts of it may not work properly."),
          size),
        Why = Loc.T("The pull tabs show icons only: hover one for its name."),
        Seconds = LongSeconds
      });
    }

    /// <summary>The names of settings that changed on reload. Some are options only read at launch,
    /// which is the gap users stumble into, so say which ones.</summary>
    public static void ShowSettingsReloaded(List<string> changed, List<string> atLaunch)
    {
      var t = new Toast {
        Title = Loc.T("Settings reloaded"),
        Tag = Loc.T("CONFIG"),
        Lamp = Lamp(7),
        Verdict = atLaunch.Count > 0 ? GUIHelper.ColWarn : GUIHelper.ColConfirmText,
      };
      var rows = new List<(string, Mark)>();
      foreach (var n in changed) rows.Add((n, Mark.Unchecked));
      AddFiles(t, rows);
      // Three launch-only names A, B and C read as "A, B and C apply at the next launch." Any such
      // name turns the verdict to a warning.
      if (atLaunch.Count == 1)
        t.Line = string.Format(Loc.T("{0} applies at the next launch."), atLaunch[0]);
      else if (atLaunch.Count > 1)
        t.Line = string.Format(Loc.T("{0} and {1} apply at the next launch."),
          string.Join(", ", atLaunch.GetRange(0, atLaunch.Count - 1)), atLaunch[atLaunch.Count - 1]);
      Show(t);
    }

    /// <summary>The outcome of a clean-edges run: what was looked at, what was written, and anything
    /// that would not write - usually a file open in another program.</summary>
    public static void ShowEdgesCleaned(List<string> cleaned, List<string> failed, int checkedN)
    {
      var t = new Toast { Tag = Loc.T("PACKS"), Lamp = Lamp(0), Seconds = 8f };
      var rows = new List<(string Name, Mark Mark)>();
      // Failures go first so they survive the cut to three rows. Here NotDrawn and Drawn only set
      // how a row is marked: not written and written.
      foreach (var f in failed) rows.Add((Path.GetFileName(f), Mark.NotDrawn));
      foreach (var f in cleaned) rows.Add((Path.GetFileName(f), Mark.Drawn));
      AddFiles(t, rows);

      if (failed.Count > 0)
      {
        t.Title = cleaned.Count > 0 ? Loc.T("Partly cleaned") : Loc.T("Not cleaned");
        t.Verdict = cleaned.Count > 0 ? GUIHelper.ColWarn : GUIHelper.ColDangerText;
        t.Line = string.Format(Loc.T("{0} not written: the file is open in another program or is read-only. Close it and clean again."), failed.Count);
      }
      else if (cleaned.Count > 0)
      {
        t.Title = Loc.T("Edges cleaned");
        t.Verdict = GUIHelper.ColConfirmText;
        t.Line = string.Format(Loc.T("{0} of {1} PNGs cleaned. The originals are in Backups/clean-edges/."), cleaned.Count, checkedN);
      }
      else
      {
        t.Title = Loc.T("Nothing to clean");
        t.Verdict = GUIHelper.ColMuted;
        t.Line = string.Format(Loc.T("None of the {0} PNGs hides white at its edges now."), checkedN);
        // Back to the short time, since the constructor set 8 seconds.
        t.Seconds = ShowSeconds;
      }
      Show(t);
    }

    /// <summary>The outcome of a converter run, one line under the title, and the first few files
    /// that did not copy.</summary>
    public static void ShowPackConverted(Packs.PackConverter.Result r)
    {
      var t = new Toast { Tag = Loc.T("PACKS"), Lamp = Lamp(0), Seconds = 8f };
      var rows = new List<(string Name, Mark Mark)>();
      // Failed files come before the left-out ones, so the cut to three rows keeps them.
      foreach (var f in r.Failed) rows.Add((f, Mark.NotDrawn));
      foreach (var f in r.LeftOut) rows.Add((f, Mark.NotDrawn));
      AddFiles(t, rows);

      // The CustomKnight source picks the patch wording and the KnightInSilksong note.
      bool isPatch = r.Kind == Stitchwork.Packs.PackConverter.Source.CustomKnight;
      if (r.Error != null)
      {
        t.Title = Loc.T("Not converted");
        t.Verdict = GUIHelper.ColDangerText;
        t.Line = r.Error;
      }
      else
      {
        t.Title = r.Failed.Count > 0 ? Loc.T("Partly converted") : Loc.T("Pack converted");
        t.Verdict = r.Failed.Count > 0 ? GUIHelper.ColWarn : GUIHelper.ColConfirmText;
        t.Line = string.Format(isPatch
            ? Loc.T("'{0}' is in the global Packs folder, switched off: {1} files. Switch it on, then Apply.")
            : Loc.T("'{0}' is in the global Packs folder, switched off: {1} files. Switch it on in place of the Customizer skin, then Apply."),
          r.Name, r.Copied);
        if (r.Failed.Count > 0)
          t.Line += " " + string.Format(Loc.T("{0} not copied: the file is open in another program, or cannot be read."), r.Failed.Count);
        if (r.LeftOut.Count > 0)
          t.Line += " " + string.Format(Loc.T("{0} left out: a Stitchwork pack has no place for them."), r.LeftOut.Count);
        if (isPatch && !Stitchwork.Packs.PackConverter.KnightInSilksongPresent)
          t.Line += " " + Loc.T("KnightInSilksong is not installed: the pack shows nothing without it.");
      }
      Show(t);
    }

    /// <summary>The outcome of a merge, in the same words as the menu line and the log.</summary>
    public static void ShowPacksMerged(Packs.PackMerger.Result r, bool originalsOff)
    {
      var t = new Toast { Tag = Loc.T("PACKS"), Lamp = Lamp(0), Seconds = 8f };
      var rows = new List<(string Name, Mark Mark)>();
      foreach (var f in r.Failed) rows.Add((f, Mark.NotDrawn));
      AddFiles(t, rows);

      if (r.Error != null)
      {
        t.Title = Loc.T("Not merged");
        t.Verdict = GUIHelper.ColDangerText;
        t.Line = r.Error;
      }
      else
      {
        t.Title = r.Failed.Count > 0 ? Loc.T("Partly merged") : Loc.T("Merged");
        t.Verdict = r.Failed.Count > 0 ? GUIHelper.ColWarn : GUIHelper.ColConfirmText;
        t.Line = string.Format(Loc.T("{0}: {1} sets and a default set, written to Packs/."), r.Name, r.Sets)
          + " " + (originalsOff
            ? Loc.T("The originals are off and the new pack is on: Apply to use it.")
            : Loc.T("The originals stay on."));
        if (r.Failed.Count > 0)
          t.Line += " " + string.Format(Loc.T("{0} not copied: the file is open in another program, or cannot be read."), r.Failed.Count);
        if (r.LeftOut > 0)
          t.Line += " " + string.Format(Loc.T("{0} work files in _WIP folders left out."), r.LeftOut);
      }
      Show(t);
    }

    /// <summary>The toast after a manual rescan, so the player finds out a pack folder was added or
    /// removed while the game was running.</summary>
    public static void ShowPacksRescanned(List<(string Name, bool Enabled)> added, List<(string Name, bool Enabled)> removed)
    {
      var t = new Toast { Tag = Loc.T("PACKS"), Lamp = Lamp(0), Verdict = GUIHelper.ColConfirmText, Seconds = 8f };
      var n = added.Count + removed.Count;
      // Nothing changed: a muted note for the short time, with no rows.
      if (n == 0) { t.Title = Loc.T("No new packs"); t.Verdict = GUIHelper.ColMuted; t.Line = Loc.T("No pack was added or removed."); t.Seconds = ShowSeconds; Show(t); return; }

      // With one change the title already names the pack, so no rows are added.
      if (n == 1)
      {
        t.Title = added.Count == 1 ? string.Format(Loc.T("New pack: {0}"), TitleName(added[0].Name))
          : string.Format(Loc.T("Pack removed: {0}"), TitleName(removed[0].Name));
      }
      else
      {
        t.Title = removed.Count == 0 ? string.Format(Loc.T("{0} new packs"), added.Count)
          : added.Count == 0 ? string.Format(Loc.T("{0} packs removed"), removed.Count)
          : string.Format(Loc.T("Packs: {0} new, {1} removed"), added.Count, removed.Count);

        var rows = new List<(string Name, Mark Mark)>();
        foreach (var a in added) rows.Add((a.Name, Mark.Added));
        foreach (var r in removed) rows.Add((r.Name, Mark.Removed));
        AddFiles(t, rows);
      }

      // The caveats the terminal gives, in words a toast has room for.
      var extra = new List<string>();
      if (added.Count > 0)
      {
        // Only when every new one is off is being off worth saying.
        var allOff = added.TrueForAll(a => !a.Enabled);
        if (allOff)
          extra.Add(added.Count > 1 ? Loc.T("New packs stay off until you turn them on.") : (n == 1 ? Loc.T("It stays off until you turn it on.")
          : string.Format(Loc.T("{0} stays off until you turn it on."), added[0].Name)));
      }
      var wasOn = removed.FindAll(r => r.Enabled);
      if (wasOn.Count > 0)
      {
        t.Verdict = GUIHelper.ColWarn; // losing one is worth saying louder than gaining one
        // This follows the same pattern: "It" for a single change, the name for one of several,
        // and a count otherwise.
        extra.Add(n == 1 ? Loc.T("It was on.") : wasOn.Count == 1 ? string.Format(Loc.T("{0} was on."), wasOn[0].Name)
          : string.Format(Loc.T("{0} of the removed packs were on."), wasOn.Count));
      }
      if (extra.Count > 0) t.Line = string.Join(" ", extra);

      Show(t);
    }

    /// <summary>Cut a long pack name to fit a toast title, without splitting a surrogate pair.</summary>
    static string TitleName(string name)
    {
      if (name.Length <= TitleNameCap) return name;
      // The cut leaves room for the ellipsis: a 40-character name keeps at most 27 characters plus
      // "…", 28 in all.
      var cut = TitleNameCap - 1;
      // If the last kept character opens a surrogate pair, it is dropped as well, so the pair is
      // not cut in half.
      if (char.IsHighSurrogate(name[cut - 1])) cut--;
      return name.Substring(0, cut).TrimEnd() + "…";
    }

    const int TitleNameCap = 28;

    public static void ShowPackApplied()
    {
      Show(new Toast { Title = Loc.T("Packs applied"),
                       Verdict = GUIHelper.ColConfirmText,
                       Tag = Loc.T("PACKS"), Lamp = Lamp(0) });
    }
  }
}
