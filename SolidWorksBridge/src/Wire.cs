using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace SybeTo {
  /// <summary>The running bridge's pipe Paths.PipeName: one JSON object a line, one request and
  /// its reply per connection. A reply with ok false names its error.</summary>
  public static class Wire {
    /// <summary>Throws TimeoutException when no copy accepts within timeoutMs or a copy that accepted
    /// does not answer within timeoutMs (at least 10 s, as a busy copy answers late),
    /// InvalidDataException for a refused request.</summary>
    public static Dictionary<string,object> Call(Dictionary<string,object> request, int timeoutMs) {
      using(var pipe=new NamedPipeClientStream(".",Paths.PipeName,PipeDirection.InOut)) {
        pipe.Connect(timeoutMs);
        var deadline=DateTime.UtcNow.AddMilliseconds(Math.Max(timeoutMs,10000));
        var reader=new StreamReader(pipe,new UTF8Encoding(false)); var writer=new StreamWriter(pipe,new UTF8Encoding(false));
        writer.WriteLine(Json.Write(request)); writer.Flush();
        var line=reader.ReadLineAsync();
        if(!line.Wait(Math.Max(1,(int)(deadline-DateTime.UtcNow).TotalMilliseconds)) || line.Result==null) throw new TimeoutException("The running IXVONIA Builder did not answer.");
        var reply=Json.Read<Dictionary<string,object>>(line.Result) ?? new Dictionary<string,object>();
        if(!Json.Bool(reply,"ok",false)) throw new InvalidDataException(Json.Str(reply,"error","The running IXVONIA Builder refused the request."));
        return reply;
      }
    }
  }

  /// <summary>The server side of Wire: answers each request with handle's reply on a background
  /// thread; an exception becomes an ok false reply.</summary>
  internal sealed class StatusPipe : IDisposable {
    volatile bool stopping;
    readonly Func<Dictionary<string,object>,Dictionary<string,object>> handle;
    readonly Thread thread;
    public StatusPipe(Func<Dictionary<string,object>,Dictionary<string,object>> handler) {
      handle=handler; thread=new Thread(Serve) { IsBackground=true, Name="Bridge status pipe" }; thread.Start();
    }
    void Serve() {
      while(!stopping) {
        try {
          using(var pipe=new NamedPipeServerStream(Paths.PipeName,PipeDirection.InOut,1)) {
            pipe.WaitForConnection();
            if(stopping) return;
            var reader=new StreamReader(pipe,new UTF8Encoding(false)); var writer=new StreamWriter(pipe,new UTF8Encoding(false));
            Dictionary<string,object> reply;
            try { reply=handle(Json.Read<Dictionary<string,object>>(reader.ReadLine() ?? "null") ?? new Dictionary<string,object>()); }
            catch(Exception error) { reply=new Dictionary<string,object>{{"ok",false},{"error",error.Message}}; }
            writer.WriteLine(Json.Write(reply)); writer.Flush();
          }
        } catch(IOException) { if(!stopping) Thread.Sleep(200); }
      }
    }
    /// <summary>A connection of its own wakes the waiting server (Mono does not cancel the
    /// wait).</summary>
    public void Dispose() {
      stopping=true;
      try { using(var wake=new NamedPipeClientStream(".",Paths.PipeName,PipeDirection.InOut)) wake.Connect(500); } catch(Exception) { }
      thread.Join(2000);
    }
  }

  /// <summary>How the bridge presents itself: hidden when the desktop host manages it, and how a
  /// failed start is told.</summary>
  public static class ClientPresentation {
    /// <summary>The host's install folder: the managed layout is &lt;root&gt;\DesktopHost beside
    /// &lt;root&gt;\Bridge\current\SolidWorksBridge.exe.</summary>
    public static string HostRoot {
      get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ClientPresentation).Assembly.Location),"..","..","DesktopHost")); }
    }
    /// <summary>Managed when asked to be, or when this copy runs from the host's layout.</summary>
    public static bool IsManagedWorker(bool requested, string hostRoot) {
      return requested || (!string.IsNullOrEmpty(hostRoot) && File.Exists(Path.Combine(hostRoot,"RenlaVan.exe")));
    }
    /// <summary>A quiet start records the failure in dataRoot\background-error.txt; a visible one
    /// shows its message.</summary>
    public static void StartupFailure(string dataRoot, Exception error, bool quiet, Action<string> show) {
      if(quiet) Velvimex.QuietRuntime.Record(dataRoot,error);
      else show(error.Message);
    }
  }
}
