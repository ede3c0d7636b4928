/*
 * Sheet lines have the form key: "value"  # mark, words. TryEntry splits the key from the rest.
 * Unquote and Comment split the rest at the closing quote that Closing finds, and MarkWord reads
 * the mark out of the comment. Put and ReviewLine build on these to rewrite one key's lines while
 * leaving other lines as they were.
 */
using System.Collections.Generic;
using System.Text;

namespace Stitchwork.Util;

/// <summary>
/// One sheet line: a quoted value and an optional '#' comment. Values are always written in
/// quotes with backslash escapes, since a value ending in '#' or holding a quote followed by
/// '#' would otherwise read as the line's comment. Unquoting still reads unquoted lines.
/// </summary>
internal static class SheetLine {
	internal const string KeptPrefix = "# kept: ";

	/// <summary>
	/// Backslashes are escaped before quotes, or the backslash added for each quote would itself be
	/// doubled; e.g. a"b\c becomes "a\"b\\c".
	/// </summary>
	internal static string Quote(string v) =>
		'"' + v.Replace("\\", @"\\").Replace("\"", @"\""") + '"';

	internal static string Unquote(string raw) {
		var s = raw.Trim();
		var close = s.Length > 0 && s[0] == '"' ? Closing(s) : -1;
		// With no closing quote after the first character, the loose read applies: quotes trimmed
		// from both ends and only \" unescaped.
		if (close <= 0) return s.Trim('"').Replace("\\\"", "\"");
		var b = new StringBuilder(close);
		for (var i = 1; i < close; i++) {
			var c = s[i];
			// Only \\ and \" are escapes; any other backslash is kept as written.
			if (c == '\\' && i + 1 < close && (s[i + 1] == '\\' || s[i + 1] == '"'))
				c = s[++i];
			b.Append(c);
		}
		return b.ToString();
	}

	/// <summary>
	/// The '"' closing an opened string is the one followed by whitespace and a '#' comment
	/// start; a quote followed by anything else is part of the value.
	/// </summary>
	private static int Closing(string s) {
		for (var i = 1; i < s.Length; i++) {
			// Escaped pairs are skipped so an escaped quote never closes the value.
			if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == '\\' || s[i + 1] == '"')) {
				i++;
				continue;
			}
			if (s[i] != '"') continue;
			var k = i + 1;
			while (k < s.Length && char.IsWhiteSpace(s[k])) k++;
			// Whitespace must sit between the quote and '#': in "a" #x the quote closes the value,
			// while in "a"#x it does not, and the last-quote rule applies instead.
			if (k > i + 1 && k < s.Length && s[k] == '#') return i;
		}
		return s.LastIndexOf('"'); // lines without a comment close at the last quote
	}

	/// <summary>The line's trailing comment (including '#'), empty when it has none.</summary>
	internal static string Comment(string raw) {
		var s = raw.Trim();
		// By this reading an unquoted line never has a comment, even when it contains '#'.
		if (s.Length == 0 || s[0] != '"') return "";
		var close = Closing(s);
		if (close <= 0) return "";
		var c = s[(close + 1)..].Trim();
		return c.StartsWith("#", System.StringComparison.Ordinal) ? c : "";
	}

	/// <summary>
	/// A comment's leading mark word ("#size-ok"), and any evidence words after its comma or
	/// colon delimiter. The mark alone is what decides.
	/// </summary>
	internal static string MarkWord(string comment, out string words) {
		words = null;
		if (string.IsNullOrEmpty(comment) || comment[0] != '#') return "";
		var body = comment[1..].Trim();
		var i = 0;
		while (i < body.Length && char.IsLetter(body[i])) i++;
		if (i == body.Length) return body;
		if (body[i] != ',' && body[i] != ':') return "";
		var rest = body[(i + 1)..].Trim();
		if (rest.Length > 0) words = rest;
		return body[..i];
	}

	/// <summary>An entry line's key and raw value, for a file that is mostly comments.</summary>
	internal static bool TryEntry(string raw, out string key, out string rest) {
		key = rest = null;
		// The '#' test is made on the untrimmed line, so only a line whose first character is '#'
		// is skipped as a comment.
		if (raw.StartsWith("#", System.StringComparison.Ordinal) || string.IsNullOrWhiteSpace(raw)) return false;
		var c = raw.IndexOf(':');
		if (c < 0) return false;
		// The key is everything before the first colon, trimmed. The rest keeps its leading space,
		// which Unquote and Comment trim.
		key = raw[..c].Trim();
		rest = raw[(c + 1)..];
		return true;
	}

	/// <summary>The record the dump leaves under a review seal: "# kept: &lt;key&gt; &lt;hash&gt;".</summary>
	internal static bool TryKept(string raw, out string key, out string hash) {
		key = hash = null;
		var s = raw.Trim();
		if (!s.StartsWith(KeptPrefix, System.StringComparison.Ordinal)) return false;
		// Fields are split on single spaces: the key is the first, the hash is the last, and
		// anything between is ignored.
		var fields = s[KeptPrefix.Length..].Trim().Split(' ');
		if (fields.Length < 2) return false;
		key = fields[0];
		hash = fields[^1];
		return true;
	}

	/// <summary>
	/// Place the dump's line for a key, discarding the key's "# kept: &lt;key&gt; &lt;hash&gt;"
	/// records and any duplicate entries — the first existing entry keeps its position with no
	/// blank lines left behind, and without an entry the line appends at the end. Hand edits
	/// anywhere else stay.
	/// </summary>
	internal static void Put(List<string> lines, string key, string line) {
		var at = -1;
		// Walking from the end lets RemoveAt run without shifting lines still to be visited. The
		// last entry met this way, the first in file order, is the slot that gets reused.
		for (var i = lines.Count - 1; i >= 0; i--) {
			var dupSeal = TryKept(lines[i], out var k, out _) && k == key;
			var dupEntry = !dupSeal && TryEntry(lines[i], out var ek, out _) && ek == key;
			if (!dupSeal && !dupEntry) continue;
			if (dupEntry) {
				if (at >= 0) lines.RemoveAt(at); // an entry later in the file goes
				at = i; // reuse the first slot; later duplicates go
				continue;
			}
			lines.RemoveAt(i);
			// Every removal below the kept slot shifts it down by one, so the index is lowered to
			// keep pointing at it.
			if (at > i) at--;
		}
		if (at >= 0) lines[at] = line;
		else lines.Add(line);
	}

	/// <summary>
	/// Every CR and LF is removed from both sides before an ordinal comparison, so values that
	/// differ only in line breaks match.
	/// </summary>
	internal static bool SameText(string a, string b) =>
		string.Equals(a.Replace("\r", "").Replace("\n", ""), b.Replace("\r", "").Replace("\n", ""), System.StringComparison.Ordinal);

	/// <summary>
	/// The line to dump for a key under review: the pack's value marked "# draft" (or with the
	/// pack's own draft comment). A current line holding the same value under a review mark
	/// (draft, revise, passed) stays, and result says how it stands. A current line whose value
	/// differs and carries no review mark stays as well, reported as OwnEdit, which the caller
	/// persists as the key's own rule.
	/// </summary>
	internal static string ReviewLine(string key, string packValue, string packComment, string current, out Review result) {
		// Two spaces go before the comment because Closing accepts only a quote followed by
		// whitespace and '#' as the end of the value.
		var fresh = key + ": " + Quote(packValue) + "  " + (MarkWord(packComment, out _) == "draft" ? packComment : "# draft");
		result = Review.ToReview;
		// No current line, or a current line that is not an entry, gets the fresh draft.
		if (current == null || !TryEntry(current, out _, out var rest)) return fresh;
		var mark = MarkWord(Comment(rest), out _);
		var seal = mark is "draft" or "revise" or "passed";
		// E.g. a current line k: "Hi"  # passed with pack value "Hi" stays and reports Passed;
		// with pack value "Hello" it is replaced by the fresh draft as ToReview; an unmarked "Hi"
		// against "Hello" stays as OwnEdit.
		if (!SameText(Unquote(rest), packValue)) {
			if (seal) return fresh;
			result = Review.OwnEdit;
			return current;
		}
		// A matching value with no review mark is marked again as a fresh draft.
		if (!seal) return fresh;
		result = mark == "passed" ? Review.Passed
			: mark == "revise" ? Review.SentBack
			: Review.ToReview;
		return current;
	}

	internal enum Review { ToReview, Passed, SentBack, OwnEdit }
}
