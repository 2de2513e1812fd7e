/*
 * Keeps a background process silent on failure. It turns off Windows error dialogs, writes the
 * latest error text to a file under a log root, and exposes a process-wide failure flag. Install
 * hooks unhandled exceptions and unobserved task exceptions once; both go through Record, then
 * either exit the process or call a stop callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Velvimex {
    public static class QuietRuntime {
        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint flags);

        /// <summary>
        /// A 0/1 flag that is only written and read through Interlocked.
        /// </summary>
        private static int failed;
        private static int installed;
        private static string logRoot;
        private static Action stopAction;

        /// <summary>
        /// CompareExchange with equal values is an atomic read that never changes the flag.
        /// </summary>
        public static bool Failed { get { return Interlocked.CompareExchange(ref failed, 0, 0) != 0; } }

        public static void Record(string root, Exception error) {
            // The flag is set before logging, so Failed stays true even when the write fails.
            Interlocked.Exchange(ref failed, 1);
            try {
                Directory.CreateDirectory(root);
                string text = error == null ? "Unknown background failure" : error.ToString();
                // Text is capped at 16000 characters; the file is overwritten on each call, so
                // only the latest error is kept, and any write failure is swallowed.
                if (text.Length > 16000) text = text.Substring(0, 16000);
                File.WriteAllText(Path.Combine(root, "background-error.txt"), DateTime.UtcNow.ToString("o") + Environment.NewLine + text);
            } catch (Exception) {
            }
        }

        public static void NativeDialogsOff() {
            // Combines the documented flags that suppress the critical-error (0x0001), fault
            // (0x0002) and open-file (0x8000) error boxes.
            SetErrorMode(0x8001 | 0x0002);
        }

        public static void Install(string root, Action stop = null) {
            NativeDialogsOff();
            // Every call still updates logRoot and any non-null stop callback, and the handlers
            // read both only when they fire.
            logRoot = root;
            if (stop != null) stopAction = stop;
            // Only the first call registers the handlers.
            if (Interlocked.Exchange(ref installed, 1) != 0) return;

            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs args) {
                Record(logRoot, args.ExceptionObject as Exception);
                if (args.IsTerminating) {
                    // A terminating exception is recorded first, then the process exits with code
                    // 1.
                    Environment.Exit(1);
                } else {
                    Action action = stopAction;
                    if (action != null) action();
                }
            };

            TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs args) {
                Record(logRoot, args.Exception);
                // Marking the exception observed stops the runtime from escalating it; the stop
                // callback runs afterward.
                args.SetObserved();
                Action action = stopAction;
                if (action != null) action();
            };
        }
    }
}
