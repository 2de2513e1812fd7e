using System;
using System.Threading;
using System.Windows.Forms;

namespace Velvimex {
    /// <summary>
    /// QuietRuntime for Windows Forms programs: an exception on the UI thread is logged like a
    /// background one and ends the message loop, instead of showing the exception dialog.
    /// </summary>
    public static class QuietGuiRuntime {
        /// <summary>
        /// Must run before the first window is created, since the exception mode can only be set
        /// then.
        /// </summary>
        public static void Install(string root) {
            QuietRuntime.Install(root);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs args) {
                QuietRuntime.Record(root, args.Exception);
                Application.Exit();
            };
        }
    }
}
