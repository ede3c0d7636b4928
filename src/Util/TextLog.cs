/*
 * The texts the game looked up, newest first, for the dev hub's text log. DialogueHandler's
 * OnTextAccessed feeds it once Start has subscribed.
 */
namespace Stitchwork.Util
{
    internal static class TextLog
    {
        internal sealed class TextLogEntry : FadingLogEntry
        {
            public string SheetName, KeyName, Text;
        }

        private static readonly FadingLog<TextLogEntry> _log = new FadingLog<TextLogEntry>(200);

        internal static int EntryCount => _log.Count;
        internal static TextLogEntry Entry(int i) => _log[i];
        internal static void ClearLog() => _log.Clear();
        internal static void UpdateEntryLifecycle(int maxVisible, float seconds) => _log.UpdateEntryLifecycle(maxVisible, seconds);

        internal static void Start() => Handlers.DialogueHandler.OnTextAccessed += Record;

        internal static void Record(string sheet, string key, string text)
        {
            TextLogEntry same = _log.Find(e => e.SheetName == sheet && e.KeyName == key);
            if (same != null) { same.Text = text; _log.MoveToFront(same); return; }
            _log.Add(new TextLogEntry { SheetName = sheet, KeyName = key, Text = text });
        }
    }
}
