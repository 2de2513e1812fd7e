using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTo {
  /// <summary>The connector's job handler: a solidworks_action job {payload: {command, arguments,
  /// foreground}} runs its command through the CAD lane, with the CAD window kept in front where
  /// ForegroundWindow asks for it. Frames of history steps and videos become artifacts.</summary>
  internal sealed class CadJobs {
    /// <summary>The kinds this bridge runs, advertised as its capabilities.</summary>
    public static readonly string[] Kinds = { "solidworks_action" };
    readonly ICadSession lane;
    public CadJobs(ICadSession cad) { lane=cad; }

    public Task<RemoteOutcome> Run(Dictionary<string,object> job, CancellationToken cancel) { return Task.Run(() => Execute(job,cancel)); }

    /// <summary>Failures of the command are thrown: ConnectorWorker reports them as a failed job,
    /// NeedsReconciliation as uncertain.</summary>
    internal RemoteOutcome Execute(Dictionary<string,object> job, CancellationToken cancel) {
      string kind=Json.Str(job,"kind","");
      if(!Kinds.Contains(kind)) throw new NotSupportedException("This bridge does not run " + kind + " jobs.");
      var payload=Json.Obj(job.ContainsKey("payload") ? job["payload"] : null);
      string command=Json.Str(payload,"command","");
      if(command.Length==0) throw new ArgumentException("The job names no SolidWorks command.");
      var arguments=Json.Obj(payload.ContainsKey("arguments") ? payload["arguments"] : null);
      object value;
      using(ForegroundWindow.ProtectWhile(ForegroundWindow.Target(kind,payload),cancel,() => !cancel.IsCancellationRequested))
        value=lane.Execute(command,arguments,cancel);
      var outcome=new RemoteOutcome { Status="succeeded" };
      outcome.Result=Json.Read<Dictionary<string,object>>(Json.Write(value)) ?? new Dictionary<string,object>();
      // Feature replay frames: the steps move under history, where ConnectorWorker links each
      // uploaded frame to its step by StepIndex.
      object raw;
      var steps=outcome.Result.TryGetValue("steps",out raw) && raw is IEnumerable && !(raw is string) ? ((IEnumerable)raw).Cast<object>().Select(Json.Obj).ToList() : new List<Dictionary<string,object>>();
      if(steps.Any(s => Json.Str(s,"image_path","")!="")) {
        for(int i=0;i<steps.Count;i++) if(Json.Str(steps[i],"image_path","")!="") outcome.Files.Add(new ArtifactOutput { Path=Json.Str(steps[i],"image_path",""), Kind="frame", StepIndex=i });
        outcome.Result.Remove("steps"); outcome.Result["history"]=new Dictionary<string,object>{{"steps",steps}};
      }
      string video=Json.Str(Json.Obj(outcome.Result.TryGetValue("video",out raw) ? raw : null),"path","");
      if(video!="") outcome.Files.Add(new ArtifactOutput { Path=video, Kind="video" });
      return outcome;
    }
  }
}
