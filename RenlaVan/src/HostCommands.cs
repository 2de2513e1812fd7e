using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// One remote command: its args (null when the message has none), the ticket's token and a sink for
/// progress messages; the return value is the reply's result.
/// </summary>
internal delegate object HostCommand(Dictionary<string, object> args, CancellationToken cancel, Action<Dictionary<string, object>> progress);

/// <summary>
/// The remote commands of the host connection by name. A command runs only under a live ticket of the
/// connection that sent it (CommandLifetime.Execute); an unknown name, args that are not an object and
/// the handlers' own argument checks throw ArgumentException, whose text is the error reply.
/// </summary>
internal sealed class HostCommands {
    readonly Dictionary<string, HostCommand> handlers = new Dictionary<string, HostCommand>(StringComparer.Ordinal);

    internal void Add(string name, HostCommand handler) { handlers.Add(name, handler); }

    /// <summary>
    /// Run when a connection ends (the camera stops capturing).
    /// </summary>
    internal event Action Disconnected;
    internal void Disconnect() { Action ended = Disconnected; if (ended != null) ended(); }

    internal object Run(CommandLifetime lifetime, CommandLifetime.Ticket ticket, Dictionary<string, object> message, Action<Dictionary<string, object>> progress) {
        object name, args;
        message.TryGetValue("command", out name);
        HostCommand handler;
        if (!(name is string) || !handlers.TryGetValue((string)name, out handler)) throw new ArgumentException("Unknown command: " + name);
        message.TryGetValue("args", out args);
        if (args != null && !(args is Dictionary<string, object>)) throw new ArgumentException("args must be an object");
        return lifetime.Execute(ticket, () => handler((Dictionary<string, object>)args, ticket.Token, progress));
    }

    /// <summary>
    /// The support tools: audio, clipboard (through ui, on the UI STA thread) and the duplicate scan.
    /// </summary>
    internal static HostCommands Support(Func<Func<object>, object> ui) {
        HostCommands commands = new HostCommands();
        commands.Add("audio_get", (args, cancel, progress) => { Only(args); return SupportTools.AudioGet(); });
        commands.Add("audio_set", (args, cancel, progress) => SupportTools.AudioSet(args));
        commands.Add("clipboard_get", (args, cancel, progress) => { Only(args); return ui(SupportTools.GetClipboard); });
        commands.Add("clipboard_set", (args, cancel, progress) => ui(() => SupportTools.SetClipboard(args)));
        commands.Add("duplicate_scan", DuplicateScan);
        return commands;
    }

    /// <summary>
    /// Scans root for duplicate files and writes the CSV reports into audit (inside root). Each
    /// progress step is sent; a cancelled ticket stops the scan at the next one.
    /// </summary>
    static object DuplicateScan(Dictionary<string, object> args, CancellationToken cancel, Action<Dictionary<string, object>> progress) {
        Only(args, "root", "audit");
        DuplicateScanResult result = DuplicateScanner.Run(Text(args, "root"), Text(args, "audit"), delegate(DuplicateScanProgress step) {
            cancel.ThrowIfCancellationRequested();
            progress(new Dictionary<string, object> {
                { "phase", step.Phase }, { "processed", step.Processed }, { "total", step.Total }, { "files", step.Files }, { "errors", step.Errors },
                { "duplicate_groups", step.DuplicateGroups }, { "extra_files", step.ExtraFiles }, { "extra_bytes", step.ExtraBytes }
            });
        });
        return new Dictionary<string, object> {
            { "files", result.Files }, { "candidates", result.Candidates }, { "duplicate_groups", result.DuplicateGroups }, { "extra_files", result.ExtraFiles },
            { "extra_bytes", result.ExtraBytes }, { "errors", result.Errors }, { "report_path", result.ReportPath }, { "error_path", result.ErrorPath }
        };
    }

    static void Only(Dictionary<string, object> args, params string[] names) {
        if (args != null) foreach (string key in args.Keys) if (Array.IndexOf(names, key) < 0) throw new ArgumentException("Unsupported argument: " + key);
    }

    static string Text(Dictionary<string, object> args, string name) {
        object value = null;
        if (args == null || !args.TryGetValue(name, out value) || value == null) throw new ArgumentException(name + " is required");
        if (!(value is string) || ((string)value).Length == 0) throw new ArgumentException(name + " must be a non-empty string");
        return (string)value;
    }
}
