/*
 * Closes every running copy of an application's three executables under a given install folder, in
 * this session, before an update. Main checks the folder and builds the target paths in the shared
 * targets array. MatchingProcesses finds processes whose image path equals a target. RequestQuit
 * posts window messages to them, and WaitForExit polls until none remain. Exit code 0 means none
 * remain, 2 means a bad argument, 3 means some are still running after the wait, and 4 means an
 * unexpected exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class UpdateShutdown
{
    private const uint QuitForUpdate = 0x8188;
    private static string[] targets;
    private static readonly int sessionId = Process.GetCurrentProcess().SessionId;
    private static readonly int currentPid = Process.GetCurrentProcess().Id;
    /// <summary>
    /// Keys of messages already posted, as "pid:starttime:window:message", kept for the whole run
    /// so that repeated RequestQuit calls reach only windows not yet messaged.
    /// </summary>
    private static readonly HashSet<string> notified = new HashSet<string>();

    private delegate bool WindowCallback(IntPtr window, IntPtr state);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, IntPtr state);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr window, WindowCallback callback, IntPtr state);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    private static int Main(string[] args)
    {
        try
        {
            if (args.Length != 1 || !Path.IsPathRooted(args[0])) return 2;
            // "C:\App\" becomes "C:\App"; a drive root such as "C:\" becomes "C:" and fails the
            // length check below, and UNC paths fail the ':' check.
            string root = Path.GetFullPath(args[0]).TrimEnd('\\');
            if (root.Length < 4 || root[1] != ':' || root[2] != '\\') return 2;
            targets = new[] {
                Path.Combine(root, "168翻译器.exe"),
                Path.Combine(root, "resources", "signal-fork", "168 Signal Translator.exe"),
                Path.Combine(root, "resources", "signal-window-host", "SignalWindowHost.exe")
            };
            List<UniqueProcess> initial = MatchingProcesses();
            if (initial.Count == 0) return 0;
            RequestQuit(initial);
            // Only a first executable whose file version is 1.1.163 or later gets the long
            // cooperative wait of 195 s; otherwise the wait is 1.5 s.
            bool cooperative = File.Exists(targets[0]) && SupportsCooperativeQuit(targets[0]);
            if (WaitForExit(cooperative ? 195000 : 1500)) return 0;
            // Cooperative copies are never sent 0x0010; the run reports failure instead.
            if (cooperative) return 3;
            // Fresh scan so that processes started since the first request are included.
            RequestQuit(MatchingProcesses(), 0x0010);
            return WaitForExit(15000) ? 0 : 3;
        }
        catch
        {
            return 4;
        }
    }

    private static bool SupportsCooperativeQuit(string path)
    {
        Version version;
        return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) && version >= new Version(1, 1, 163);
    }

    private static List<UniqueProcess> MatchingProcesses()
    {
        List<UniqueProcess> result = new List<UniqueProcess>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The cheap name check filters out most processes before a handle is opened;
                    // this process and other sessions are skipped.
                    if (process.SessionId != sessionId || process.Id == currentPid || !Array.Exists(targets, target => String.Equals(Path.GetFileNameWithoutExtension(target), process.ProcessName, StringComparison.OrdinalIgnoreCase))) continue;
                    IntPtr handle = OpenProcess(0x1000, false, process.Id);
                    if (handle == IntPtr.Zero) continue;
                    string path;
                    try
                    {
                        StringBuilder value = new StringBuilder(32768);
                        int size = value.Capacity;
                        // Returning false here still runs the finally block, so the handle is
                        // closed.
                        if (!QueryFullProcessImageName(handle, 0, value, ref size)) continue;
                        path = Path.GetFullPath(value.ToString());
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }
                    // The full path must match exactly, so a same-named executable in another
                    // folder is ignored.
                    if (!Array.Exists(targets, target => String.Equals(path, target, StringComparison.OrdinalIgnoreCase))) continue;
                    // The start time is stored with the pid so that RequestQuit can tell if the
                    // pid has since been reused by a different process.
                    long fileTime = process.StartTime.ToFileTimeUtc();
                    result.Add(new UniqueProcess
                    {
                        pid = process.Id,
                        started = new System.Runtime.InteropServices.ComTypes.FILETIME { dwLowDateTime = (int)fileTime, dwHighDateTime = (int)(fileTime >> 32) }
                    });
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
        }
        return result;
    }

    private static void RequestQuit(List<UniqueProcess> processes, uint message = QuitForUpdate)
    {
        HashSet<IntPtr> seen = new HashSet<IntPtr>();
        WindowCallback send = delegate(IntPtr window, IntPtr state)
        {
            // EnumChildWindows walks all descendants, and seen keeps each window from being
            // handled twice in one call.
            if (!seen.Add(window)) return true;
            int pid;
            GetWindowThreadProcessId(window, out pid);
            if (!processes.Exists(process => process.pid == pid)) return true;
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    UniqueProcess matched = processes.Find(value => value.pid == pid);
                    long fileTime = process.StartTime.ToFileTimeUtc();
                    // The start time is split into low and high 32-bit halves the same way as in
                    // MatchingProcesses; a mismatch means the pid now belongs to another process.
                    if ((int)fileTime != matched.started.dwLowDateTime || (int)(fileTime >> 32) != matched.started.dwHighDateTime || !notified.Add(pid + ":" + fileTime + ":" + window + ":" + message)) return true;
                }
            }
            catch
            {
                return true;
            }
            StringBuilder name = new StringBuilder(256);
            GetClassName(window, name, name.Capacity);
            // The default message goes to every matching window; 0x0010 goes only to titled
            // windows whose class name starts with one of the two prefixes.
            if (message != 0x0010 || GetWindowTextLength(window) > 0 && (name.ToString().StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal) || name.ToString().StartsWith("WindowsForms10.Window.", StringComparison.Ordinal)))
                PostMessage(window, message, IntPtr.Zero, IntPtr.Zero);
            return true;
        };
        // Each top-level window is handled, then its descendants, and enumeration always
        // continues.
        EnumWindows((window, state) => { send(window, state); EnumChildWindows(window, send, state); return true; }, IntPtr.Zero);
    }

    private static bool WaitForExit(int milliseconds)
    {
        Stopwatch timer = Stopwatch.StartNew();
        long nextRequest = 0;
        do
        {
            List<UniqueProcess> current = MatchingProcesses();
            if (current.Count == 0) return true;
            // nextRequest starts at 0, so the first repeat request comes only after 2 s; with the
            // 1.5 s budget none is sent. Repeats always use the default message.
            if (timer.ElapsedMilliseconds - nextRequest > 2000)
            {
                RequestQuit(current);
                nextRequest = timer.ElapsedMilliseconds;
            }
            // Each pass rescans all processes, so a pass takes the 300 ms sleep plus the scan
            // time.
            Thread.Sleep(300);
        } while (timer.ElapsedMilliseconds < milliseconds);
        return false;
    }

    /// <summary>
    /// A pid paired with its process start time, which together identify one process instance.
    /// </summary>
    internal struct UniqueProcess
    {
        public int pid;
        public System.Runtime.InteropServices.ComTypes.FILETIME started;
    }
}
