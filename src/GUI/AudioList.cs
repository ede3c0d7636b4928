using System.Collections.Generic;
using Stitchwork.Handlers;

namespace Stitchwork.GUI;

public static class AudioList
{
	private static List<AudioClipEntry> _entries = new List<AudioClipEntry>();

	private static bool _needsRefresh = true;

	private static int _version;

	public static IReadOnlyList<AudioClipEntry> Entries => _entries;

	public static bool NeedsRefresh => _needsRefresh;

	public static int Version => _version;

	public static void RequestRefresh()
	{
		_needsRefresh = true;
	}

	public static void Refresh()
	{
		_needsRefresh = false;
		// Replaces the list rather than changing it, so lists already read through Entries keep
		// their old contents. The groups are swept first, so the list sorts cue and voice clips out.
		AudioGroups.Sweep();
		_entries = AudioHandler.GetClipInventory();
		_version++;
	}

	public static void ClearList()
	{
		// Clears in place, so lists already read through Entries become empty too.
		_entries.Clear();
		_needsRefresh = true;
		_version++;
	}
}
