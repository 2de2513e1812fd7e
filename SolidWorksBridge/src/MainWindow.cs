using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SybeTo {
  /// <summary>The bridge's status window. Its background joins the CAD lane, the server connector
  /// and the file backup, shows their state, keeps the status file &lt;data&gt;\status.json (the
  /// heartbeat's fields, read by the host's BridgeHealthPolicy) and serves the pipe.</summary>
  public sealed class MainWindow : BackgroundForm {
    readonly bool managed, duplicate;
    readonly Settings settings;
    readonly Enrollment enrollment;
    readonly Label text=new Label { Dock=DockStyle.Fill, Padding=new Padding(12), Font=new Font(FontFamily.GenericSansSerif,10f) };
    // A thread timer: Mono's WinForms timers do not fire while the main form is hidden.
    System.Threading.Timer refresh;
    internal CadApartment Lane;
    internal ConnectorWorker Connector;
    internal BackupService Backup;
    internal Func<ICadSession> OpenCad;
    StatusPipe pipe;
    readonly object gate=new object();
    bool closed;

    public MainWindow(bool quiet, bool managed) : base(quiet) {
      this.managed=managed;
      // Mono keeps named mutexes inside one process, so Program's single-instance check cannot see
      // a copy running there; a copy that answers on the pipe is found here instead.
      try { Wire.Call(new Dictionary<string,object>{{"command",quiet ? "status" : "show_status"}},500); duplicate=true; return; } catch(Exception) { }
      settings=LoadSettings(Paths.Data);
      enrollment=Enrollment.Load(Paths.Data);
      OpenCad=() => new CadSession(settings,() => new Archive(Path.Combine(Paths.Data,"frames",Guid.NewGuid().ToString("N"))));
      Text="IXVONIA Builder"; ClientSize=new Size(560,220); StartPosition=FormStartPosition.CenterScreen;
      Controls.Add(text);
    }

    /// <summary>The folders jobs may read and write: &lt;data&gt;\settings.json as the Settings
    /// fields ({"AccessRoots": [...]}); none without the file.</summary>
    internal static Settings LoadSettings(string data) {
      string file=Path.Combine(data,"settings.json");
      if(!File.Exists(file)) return new Settings();
      try { return Json.Read<Settings>(File.ReadAllText(file)) ?? new Settings(); }
      catch(Exception error) when(!(error is IOException)) { throw new InvalidDataException(file + " is not valid: " + error.Message); }
    }

    /// <summary>A duplicate copy never shows; its message loop ends at once.</summary>
    protected override void SetVisibleCore(bool value) {
      if(duplicate && value) { if(!IsHandleCreated) CreateHandle(); BeginInvoke(new Action(Application.ExitThread)); return; }
      base.SetVisibleCore(value);
    }

    protected override void StartBackground() {
      if(duplicate) return;
      Lane=new CadApartment(OpenCad,10*60*1000,10000,1000);
      var jobs=new CadJobs(Lane);
      Connector=new ConnectorWorker(enrollment.Connect(),jobs.Run,Telemetry,Audit,CadJobs.Kinds);
      Backup=new BackupService(enrollment.Connect,new BackupSignals {
        JobActive=() => Connector.CurrentJob!=null, CadBusy=() => Lane.IsWorking, Allowed=() => Connector.Connected },
        Path.Combine(Paths.Data,"backup"),Audit);
      Connector.Start(); Backup.Start();
      pipe=new StatusPipe(Request);
      refresh=new System.Threading.Timer(delegate { WriteStatus(); },null,0,1000);
    }

    object Telemetry() {
      var value=Json.Obj(Lane.MonitorSnapshot());
      value["backup"]=Backup.Status();
      return value;
    }

    /// <summary>The heartbeat's payload as ConnectorWorker sends it, with the connector state also
    /// under "state".</summary>
    internal Dictionary<string,object> Status() {
      var value=Json.Obj(Telemetry());
      value["state"]=value["connector_state"]=Connector.State; value["current_job_id"]=Connector.CurrentJob; value["last_error"]=Connector.LastError;
      value["poll_progress_version"]=1; value["last_poll_utc"]=Connector.LastPollUtc; value["last_heartbeat_utc"]=Connector.LastHeartbeatUtc;
      value["local_agent"]=new Dictionary<string,object>{{"auto_start_enabled",false},{"running",false}};
      return value;
    }

    void WriteStatus() {
      try { lock(gate) if(!closed) Json.Atomic(Path.Combine(Paths.Data,"status.json"),Status()); } catch(IOException) { } catch(UnauthorizedAccessException) { }
      // A tick that comes after the window closed has nothing to show.
      try { BeginInvoke(new Action(ShowText)); } catch(InvalidOperationException) { }
    }

    void ShowText() {
      if(!Visible) return;
      text.Text="Server: " + Connector.State + Environment.NewLine
        + "Last error: " + (Connector.LastError ?? "none") + Environment.NewLine
        + "Current job: " + (Connector.CurrentJob ?? "none") + Environment.NewLine
        + "SolidWorks: " + (Lane.IsPoisoned ? "needs reconciliation" : Lane.Connected ? "connected" : "not connected") + (Lane.LastError!=null ? " (" + Lane.LastError + ")" : "") + Environment.NewLine
        + "File backup: " + Backup.Describe();
    }

    Dictionary<string,object> Request(Dictionary<string,object> request) {
      string command=Json.Str(request,"command","");
      if(command=="show_status") BeginInvoke(new Action(ShowStatus));
      else if(command!="status") throw new InvalidDataException("Unknown command: " + command);
      var reply=Status(); reply["ok"]=true;
      return reply;
    }

    void ShowStatus() {
      Show(); if(WindowState==FormWindowState.Minimized) WindowState=FormWindowState.Normal;
      Activate(); BringToFront(); ShowText();
    }

    void Audit(string kind, object detail) {
      try {
        string line=Json.Write(new { utc=DateTime.UtcNow.ToString("o"), kind, detail });
        if(enrollment.Token.Length>0) line=line.Replace(enrollment.Token,"[redacted]");
        lock(gate) File.AppendAllText(Path.Combine(Paths.Data,"audit.log"),line + Environment.NewLine);
      } catch(IOException) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // The desktop host owns a managed copy's lifetime: closing only hides the window.
      if(managed && e.CloseReason==CloseReason.UserClosing) { e.Cancel=true; Hide(); return; }
      base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      if(refresh!=null) refresh.Dispose();
      if(pipe!=null) pipe.Dispose();
      if(Connector!=null) {
        Connector.Stop(); try { Connector.RunningTask.Wait(5000); } catch(AggregateException) { }
        Backup.Dispose();
        // The last status is the stopped one (written before Dispose, which calls Stop again); a
        // tick still in flight writes nothing after it.
        lock(gate) { Json.Atomic(Path.Combine(Paths.Data,"status.json"),Status()); closed=true; }
        Connector.Dispose(); Lane.Dispose();
      }
      base.OnFormClosed(e);
    }
  }
}
