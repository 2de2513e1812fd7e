using SybeTo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SybeTo {
  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      if (args.Contains("--minimized") || args.Contains("--managed"))
        Velvimex.QuietRuntime.Install(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IXVONIA Builder","Logs"),null);
      // Optional custom data-root: --data "<folder>" overrides the default data
      // folder. Must run before any Paths.* resolution; a no-op when the flag
      // is absent.
      int di=Array.IndexOf(args,"--data");
      if(di>=0 && di+1<args.Length) Paths.Data=Path.GetFullPath(args[di+1]);
      // Hidden mode also follows from the host check, so managed workers stay hidden without
      // flags.
      bool quiet=args.Contains("--minimized") || args.Contains("--managed") || ClientPresentation.IsManagedWorker(false,ClientPresentation.HostRoot);
      if(quiet) Velvimex.QuietGuiRuntime.Install(Paths.Data);
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // The mutex name is per session and must match the pipe name the running copy listens on;
      // Dispose ends ownership only when this process created it.
      bool created; using (new System.Threading.Mutex(true, @"Local\" + Paths.PipeName, out created)) { if(!created) {
        // A normal visible launch of an already-running single instance must
        // surface its window instead of silently looking like it did nothing.
        if(!quiet) {
          // Waits up to two minutes for the running copy to answer, since it may still be
          // starting.
          try { Wire.Call(new Dictionary<string,object>{{"command","show_status"}},120000); }
          catch { MessageBox.Show("IXVONIA Builder is starting. Please wait a moment.", "IXVONIA Builder"); }
        }
        return; }
      try {
      Directory.CreateDirectory(Paths.Data); Application.Run(new MainWindow(quiet,args.Contains("--managed")));
      // Set after Run returns, so a failure logged while hidden still yields exit code 1.
      if(Velvimex.QuietRuntime.Failed)Environment.ExitCode=1;
      } catch(Exception ex) { Environment.ExitCode=1; ClientPresentation.StartupFailure(Paths.Data,ex,quiet,m=>MessageBox.Show(m,"IXVONIA Builder could not start",MessageBoxButtons.OK,MessageBoxIcon.Error)); } } } }
}
