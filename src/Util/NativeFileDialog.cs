/*
 * The system's own file and folder pickers: on Windows the common dialogs (GetOpenFileNameW,
 * SHBrowseForFolderW), elsewhere zenity or kdialog when one is installed. Each call blocks until
 * the player closes the dialog. Unavailable means no picker could be shown here.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Stitchwork.Util
{
    internal static class NativeFileDialog
    {
        internal enum PickResult { Chosen, Cancelled, Unavailable }

        internal static PickResult TryPickFolder(string title, out string path)
        {
            path = null;
            // Windows gets the common dialogs; every other system tries the command-line pickers.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return WindowsFolder(title, out path);
            // zenity is tried before kdialog, and kdialog opens in the process's current directory
            // ("."); the title goes through Quote so spaces stay inside one argument.
            return Run(new[] { ("zenity", $"--file-selection --directory --title={Quote(title)}"), ("kdialog", $"--getexistingdirectory . --title {Quote(title)}") }, out path);
        }

        /// <param name="filter">Description and pattern pairs separated by NUL, ending with a double NUL, as Windows takes them.</param>
        internal static PickResult TryPickFile(string title, string filter, out string path)
        {
            path = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return WindowsFile(title, filter, out path);
            return Run(new[] { ("zenity", $"--file-selection --title={Quote(title)}"), ("kdialog", $"--getopenfilename . --title {Quote(title)}") }, out path);
        }

        private static string Quote(string s) => "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";

        /// <summary>The first tool that starts shows the dialog; exit code 0 with a path is a choice.</summary>
        private static PickResult Run((string Tool, string Args)[] tools, out string path)
        {
            path = null;
            foreach (var (tool, args) in tools)
            {
                Process p;
                // A tool that is not installed throws Win32Exception on start, so the loop moves
                // on to the next one.
                try { p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, UseShellExecute = false }); }
                catch (System.ComponentModel.Win32Exception) { continue; }
                if (p == null) continue;
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // keep the child waiting on a reader that is itself waiting on the child.
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                // The first tool that starts decides the result: a nonzero exit or an empty output
                // counts as Cancelled, and no later tool is tried.
                if (p.ExitCode != 0 || output.Length == 0) return PickResult.Cancelled;
                path = output;
                return PickResult.Chosen;
            }
            return PickResult.Unavailable;
        }

        /// <summary>
        /// Sequential Unicode layout makes the strings marshal as wide-character pointers, in the
        /// field order GetOpenFileNameW reads; lStructSize tells it how large this struct is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner, hInstance;
            public string lpstrFilter, lpstrCustomFilter;
            public int nMaxCustFilter, nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir, lpstrTitle;
            public int Flags;
            public short nFileOffset, nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData, lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved, FlagsEx;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BrowseInfo
        {
            public IntPtr hwndOwner, pidlRoot, pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public IntPtr lpfn, lParam;
            public int iImage;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)] private static extern bool GetOpenFileNameW(ref OpenFileName ofn);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHBrowseForFolderW(ref BrowseInfo bi);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder path);
        [DllImport("ole32.dll")] private static extern void CoTaskMemFree(IntPtr ptr);

        /// <summary>
        /// NoChangeDir keeps the dialog from moving the process's current directory to the folder
        /// the player browsed to.
        /// </summary>
        private const int OfnFileMustExist = 0x1000, OfnPathMustExist = 0x800, OfnNoChangeDir = 0x8;
        /// <summary>
        /// Only file-system folders can be returned, and the dialog uses the newer resizable style.
        /// </summary>
        private const uint BifReturnOnlyFsDirs = 0x1, BifNewDialogStyle = 0x40;

        private static PickResult WindowsFile(string title, string filter, out string path)
        {
            path = null;
            const int size = 4096;
            // nMaxFile counts UTF-16 characters, so the 4096-character buffer takes 8192 bytes.
            IntPtr buffer = Marshal.AllocHGlobal(size * 2);
            try
            {
                // A leading NUL makes the name box start empty; the dialog writes the chosen path
                // into this same buffer.
                Marshal.WriteInt16(buffer, 0);
                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(), lpstrFilter = filter, lpstrFile = buffer, nMaxFile = size,
                    lpstrTitle = title, Flags = OfnFileMustExist | OfnPathMustExist | OfnNoChangeDir,
                };
                // A false return covers both closing the dialog and an error, and both are
                // reported as Cancelled.
                if (!GetOpenFileNameW(ref ofn)) return PickResult.Cancelled;
                // The path is read up to its first NUL; the finally below frees the buffer on
                // every return.
                path = Marshal.PtrToStringUni(buffer);
                return PickResult.Chosen;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return PickResult.Unavailable; }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        private static PickResult WindowsFolder(string title, out string path)
        {
            path = null;
            try
            {
                var bi = new BrowseInfo { lpszTitle = title, ulFlags = BifReturnOnlyFsDirs | BifNewDialogStyle };
                // A zero item list means the player closed the dialog without choosing.
                IntPtr pidl = SHBrowseForFolderW(ref bi);
                if (pidl == IntPtr.Zero) return PickResult.Cancelled;
                // The path is written into this buffer, which is larger than MAX_PATH, the minimum
                // SHGetPathFromIDListW expects.
                var sb = new StringBuilder(1024);
                bool ok = SHGetPathFromIDListW(pidl, sb);
                // The item list belongs to the caller, so it is freed here, before the result is
                // checked, and is freed whether or not a path came back.
                CoTaskMemFree(pidl);
                // A chosen item with no file-system path, such as a virtual folder, comes back as
                // Cancelled.
                if (!ok) return PickResult.Cancelled;
                path = sb.ToString();
                return PickResult.Chosen;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return PickResult.Unavailable; }
        }
    }
}
