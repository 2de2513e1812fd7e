using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SybeTo {
  /// <summary>Background form: window creation and pipe state work may be queued before
  /// Form.Show, but the window is never made visible by that deferred work. A normal
  /// launch still calls Show(); a minimized startup remains hidden by ignoring Show.</summary>
  public abstract class BackgroundForm : Form {
    readonly bool quietStartup;
    bool startupQueued;
    protected abstract void StartBackground();
    protected BackgroundForm(bool quiet) { quietStartup=quiet; }
    protected override void SetVisibleCore(bool value) {
      // Only the first Show queues StartBackground; later Show or Hide calls pass straight
      // through.
      if(value && !startupQueued) {
        startupQueued=true;
        // BeginInvoke needs a window handle, so it is made before the form is visible.
        if(!IsHandleCreated) CreateHandle();
        BeginInvoke(new Action(StartBackground));
        if(quietStartup) {
          // Quiet launches swallow the first Show, leaving the form hidden while background work
          // runs.
          base.SetVisibleCore(false);
          return;
        }
      }
      base.SetVisibleCore(value);
      // A child handle can become visible before its parent handle is shown.
      // Reasserting SW_RESTORE on the top window lets Windows restore the child
      // browser content once the parent has a top-level visible state.
      if(value && !IsWindowVisible(Handle)) ShowWindow(Handle,9);
    }
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr handle,int command);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr handle);
  }
}
