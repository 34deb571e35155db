/*
 * Runs a background thread that watches one AutoCAD process, found from its COM application
 * object, and closes that process's visible dialog windows by posting WM_CLOSE. Start finds the
 * process id and, when it gets one, starts polling at once. Every 250 ms Run asks Dialogs for the
 * current dialogs and closes each one right away if the expected file exists, or else once it has
 * stayed open past a time limit. Titles of dialogs closed for the time limit are collected under a
 * lock and read through Closed. Dispose stops the loop.
 */
namespace PelraRel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    internal sealed class AcadDialogCloser : IDisposable
    {
        private const uint WM_CLOSE = 16u;
        /// <summary>
        /// A dialog is force-closed only when it has been open strictly longer than this many
        /// milliseconds while the expected file is still absent.
        /// </summary>
        private const int StuckDialogMs = 6000;
        private readonly uint _pid;
        private readonly string _expectedFile;
        private readonly Thread _thread;
        /// <summary>
        /// Dispose sets this on the caller's thread and Run reads it on the polling thread, so it
        /// is volatile to make the write visible there.
        /// </summary>
        private volatile bool _stop;

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        /// <summary>
        /// Guards _closed, which Run writes on the background thread while Closed reads it from the
        /// caller.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<string> _closed = new List<string>();

        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        private AcadDialogCloser(uint pid, string expectedFile)
        {
            _pid = pid;
            _expectedFile = expectedFile;
            _thread = new Thread(Run) { IsBackground = true, Name = "PelraRel AutoCAD dialog closer" };
            _thread.Start();
        }

        /// <summary>
        /// Returns null when no process id is found, so callers must check the result before
        /// reading Closed or calling Dispose.
        /// </summary>
        internal static AcadDialogCloser Start(object acadApplication, string expectedFile)
        {
            uint pid = ProcessIdOf(acadApplication);
            if (pid != 0u)
                return new AcadDialogCloser(pid, expectedFile);
            return null;
        }

        internal List<string> Closed
        {
            get
            {
                lock (_lock)
                {
                    return new List<string>(_closed);
                }
            }
        }

        internal static uint ProcessIdOf(object acadApplication)
        {
            try
            {
                // HWND is read by late binding and widened to 64 bits to build the handle; any
                // failure, such as a missing property or a dead COM server, lands in the catch and
                // yields 0.
                long hwnd = System.Convert.ToInt64(((dynamic)acadApplication).HWND);
                GetWindowThreadProcessId(new IntPtr(hwnd), out uint pid);
                return pid;
            }
            catch
            {
                return 0u;
            }
        }

        private void Run()
        {
            // Keeps the time each handle was first seen, so the timer for a dialog starts when it
            // first appears and is not reset on later passes.
            Dictionary<nint, DateTime> firstSeen = new Dictionary<nint, DateTime>();
            while (!_stop)
            {
                try
                {
                    bool fileReady = !string.IsNullOrEmpty(_expectedFile) && File.Exists(_expectedFile);
                    foreach (KeyValuePair<nint, string> dialog in Dialogs())
                    {
                        if (!firstSeen.TryGetValue(dialog.Key, out DateTime seen))
                        {
                            seen = DateTime.Now;
                            firstSeen[dialog.Key] = seen;
                        }
                        // Example: a dialog first seen at 0 s with no file present is skipped on
                        // each pass until more than 6000 ms have passed, so it is closed about 25
                        // passes after it appeared.
                        if (!fileReady && !((DateTime.Now - seen).TotalMilliseconds > StuckDialogMs))
                            continue;

                        PostMessage(dialog.Key, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        lock (_lock)
                        {
                            // Only closes forced by the time limit are recorded, and a title
                            // already in the list is not added again, so two dialogs with the same
                            // title appear once.
                            if (!fileReady && !_closed.Contains(dialog.Value))
                                _closed.Add(dialog.Value);
                        }
                    }
                }
                catch
                {
                }
                // Errors in a pass are swallowed, so the loop keeps going, and this sleep sets how
                // soon a new dialog or a newly written file is acted on.
                Thread.Sleep(250);
            }
        }

        private List<KeyValuePair<nint, string>> Dialogs()
        {
            List<KeyValuePair<nint, string>> result = new List<KeyValuePair<nint, string>>();
            EnumWindows((hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                if (pid == _pid && IsWindowVisible(hWnd))
                {
                    StringBuilder className = new StringBuilder(64);
                    GetClassName(hWnd, className, className.Capacity);
                    // #32770 is the standard Windows dialog window class; returning true from the
                    // callback keeps enumeration going over every top-level window.
                    if (className.ToString() == "#32770")
                    {
                        StringBuilder title = new StringBuilder(256);
                        GetWindowText(hWnd, title, title.Capacity);
                        result.Add(new KeyValuePair<nint, string>(hWnd, title.ToString()));
                    }
                }
                return true;
            }, IntPtr.Zero);
            return result;
        }

        public void Dispose()
        {
            _stop = true;
            try
            {
                // The loop notices _stop only after its current pass and sleep; if it is still
                // running after one second, Dispose returns anyway.
                _thread.Join(1000);
            }
            catch
            {
            }
        }
    }
}
