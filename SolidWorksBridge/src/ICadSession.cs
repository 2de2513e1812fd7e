/*
 * A disposable contract for one CAD session: read-only status properties, one settable control
 * switch, and methods to poll, take a snapshot and run named commands under cancellation.
 */
using System;
using System.Collections.Generic;

namespace SybeTo {
  /// <summary>Common commands implemented by a CAD session.</summary>
  public interface ICadSession : IDisposable {
    bool Connected { get; }
    int ProcessId { get; }
    bool ControlEnabled { get; set; }
    bool IsWorking { get; }
    bool Foreground { get; }
    string LastError { get; }
    void Tick();
    object MonitorSnapshot();
    object Execute(string command, Dictionary<string, object> args, System.Threading.CancellationToken cancel);
  }
}
