global using SybeTo;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Entry point of RenlaVan.exe: the normal start (status window, tray, connection; --minimized
/// stays hidden, --exit ends the running host) and the self-test switches.
/// </summary>
static class HostProgram {
    /// <summary>
    /// The built-in check suites in the order --self-test runs them; names after --self-test run
    /// only those suites.
    /// </summary>
    static readonly KeyValuePair<string, Func<int>>[] Suites = {
        new KeyValuePair<string, Func<int>>("Host", HostTests.Run),
        new KeyValuePair<string, Func<int>>("CommandLifetime", CommandLifetimeTests.Run),
        new KeyValuePair<string, Func<int>>("HostSocket", delegate { HostSocketTests.Run(); return 0; }),
        new KeyValuePair<string, Func<int>>("SupportTools", SupportToolsTests.Run),
        new KeyValuePair<string, Func<int>>("BuilderNews", BuilderNewsTests.Run)
    };

    [STAThread]
    static int Main(string[] args) {
        int workerExit;
        if (CameraSession.TryRun(args, out workerExit)) return workerExit;
        HostDependencies.ConfigureDpi();
        string command = args.Length > 0 ? args[0] : "";
        if (args.Length == 0 || (args.Length == 1 && (command == "--minimized" || command == "--exit"))) return HostWindow.Run(command == "--minimized", command == "--exit");
        if (command == "--self-test") return SelfTest(args.Skip(1).ToArray());
        if (args.Length == 2 && command == "--test-quiet-fault") return HostTests.RunQuietFault(args[1], false);
        if (args.Length == 2 && command == "--test-quiet-fatal") return HostTests.RunQuietFault(args[1], true);
        if (args.Length == 2 && command == "--test-builder-worker") return HostTests.RunBuilderWorker(args[1]);
        Console.Error.WriteLine("Usage: RenlaVan.exe [--minimized|--exit] | --self-test [" + string.Join("|", Suites.Select(s => s.Key)) + "]... | --test-builder-worker <node> | --test-quiet-fault <dir> | --test-quiet-fatal <dir>");
        return 2;
    }

    /// <summary>
    /// Runs the suites in order and stops at the first one that fails, returning 1; a suite fails
    /// by returning nonzero or by throwing.
    /// </summary>
    static int SelfTest(string[] names) {
        foreach (string name in names)
            if (!Suites.Any(s => s.Key == name)) { Console.Error.WriteLine("Unknown self-test suite: " + name); return 2; }
        foreach (KeyValuePair<string, Func<int>> suite in Suites) {
            if (names.Length > 0 && !names.Contains(suite.Key)) continue;
            int result;
            try { result = suite.Value(); }
            catch (Exception error) { Console.Error.WriteLine(error); result = 1; }
            if (result != 0) { Console.Error.WriteLine("FAILED: " + suite.Key + " self-test"); return 1; }
        }
        Console.WriteLine("Self-test passed");
        return 0;
    }
}
