using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;

namespace Stitchwork.Util
{
    /// <summary>
    /// The running Pin Editor's own window, found by its executable's path (1.3.19).
    /// The PE answers a FocusRequest by raising its window, but Windows only lets a
    /// process take foreground when it has been granted the right. Granting it while
    /// the game has foreground lets SetForegroundWindow() on the PE's window raise it.
    /// </summary>
    internal static class EditorWindow
    {
        /// <summary>Any process; passed to AllowSetForegroundWindow.</summary>
        private const int AsfwAny = -1;
        /// <summary>
        /// Used with GetWindow. A non-zero owner marks an owned dialog or tool window, which is
        /// skipped as not the main window.
        /// </summary>
        private const uint GwOwner = 4;
        /// <summary>
        /// Used with ShowWindow to bring a minimised window back to its former size.
        /// </summary>
        private const int SwRestore = 9;
        /// <summary>The access right that lets a process's image path be queried.</summary>
        private const uint ProcessQueryLimitedInformation = 4096;

        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
            StringBuilder name, ref uint size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Grants any process to take foreground - the game's own, or the Pin Editor's once
        /// it starts (1.3.19).
        /// </summary>
        internal static void GrantForeground()
        {
            // The grant covers every process, not just one. A failure, such as user32 being
            // unavailable, is only logged at debug level and never thrown.
            try { AllowSetForegroundWindow(AsfwAny); }
            catch (Exception ex) { Plugin.Logger.LogDebug($"[IO] AllowSetForegroundWindow: {ex.Message}"); }
        }

        /// <summary>
        /// The main window of the process running the executable at <paramref name="exePath"/>
        /// ( full path ) - the Pin Editor running on this machine - or IntPtr.Zero if there
        /// is none. Matched by executable path, so another program that happens to be named
        /// the same is never mistaken for the editor.
        /// </summary>
        internal static IntPtr FindRunning(string exePath)
        {
            string want;
            // A full path is needed because the queried image path is always full. An unparsable
            // path finds nothing.
            try { want = Path.GetFullPath(exePath); }
            catch (Exception) { return IntPtr.Zero; }

            IntPtr found = IntPtr.Zero;
            // The game's own windows are skipped, so the game is never returned as the editor.
            uint self = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((hwnd, _) =>
            {
                // Hidden and owned windows are skipped, which leaves only top-level visible ones.
                if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != IntPtr.Zero)
                    return true;
                // A pid of 0 means the window's process could not be found.
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == 0 || pid == self)
                    return true;
                // Compared without case, as Windows paths are. An unreadable image path (null)
                // never matches.
                if (!string.Equals(ImagePath(pid), want, StringComparison.OrdinalIgnoreCase))
                    return true;
                found = hwnd;
                // The first matching window wins.
                return false;   // stop enumerating
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>Restore the window if minimised, then raise it to the foreground.</summary>
        internal static bool Raise(IntPtr hwnd)
        {
            // Restored first, since raising a minimised window leaves it minimised.
            if (IsIconic(hwnd))
                ShowWindow(hwnd, SwRestore);
            // False when Windows refuses the foreground change, for instance when no grant is in
            // force.
            return SetForegroundWindow(hwnd);
        }

        /// <summary>The executable a process was started from, or null if unreadable.</summary>
        private static string ImagePath(uint pid)
        {
            // The limited-information right is enough to read the image name. When it is refused,
            // null is returned and that process is simply not matched.
            IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero)
                return null;
            try
            {
                var sb = new StringBuilder(1024);
                // The size is in characters and is in/out: 1024 in, the written length out. A
                // longer path fails the call and yields null.
                uint size = (uint)sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally
            {
                // The handle is closed on every path, including when the query fails.
                CloseHandle(h);
            }
        }
    }
}
