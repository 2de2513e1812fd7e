/*
 * Bundles replaceable probes a backup run consults, a plain record of run state, and exceptions
 * that end or interrupt a run. The probe defaults report no job, no CAD activity, mains power and
 * permission granted, with idle time from BackupNative and the clock from local time.
 */
using System;
using System.Security.Principal;

namespace SybeTo
{
    /// <summary>
    /// Each field is a delegate, so a caller can swap in its own check without subclassing.
    /// </summary>
    public sealed class BackupSignals
    {
        public Func<long> IdleMilliseconds = BackupNative.IdleMilliseconds;
        public Func<bool> JobActive = () => false;
        public Func<bool> CadBusy = () => false;
        public Func<bool> OnBattery = () => false;
        public Func<bool> Allowed = () => true;
        /// <summary>
        /// Returns local time, not UTC.
        /// </summary>
        public Func<DateTime> Now = () => DateTime.Now;
    }

    public class BackupState
    {
        public int Schema = 1;
        public string LastRunNowId;
        public string LastCompleteUtc;
        public string LastNightlyWindow;
        public int IndexFiles;
        public string IndexResync;
    }

    // A hard stop of a run; State gives the reason.
    public sealed class BackupRunEnd : Exception
    {
        public readonly string State;
        public BackupRunEnd(string state, string message) : base(message) { State = state; }
    }

    public sealed class BackupStorageFull : Exception
    {
        public BackupStorageFull() : base("The server's backup storage is full.") { }
    }

    public sealed class BackupAuthFailure : Exception
    {
        public BackupAuthFailure(string message) : base(message) { }
    }

    public sealed class BackupUnsupported : Exception
    {
        public BackupUnsupported() : base("The server does not offer file backup.") { }
    }

    public sealed class BackupGiveUp : Exception
    {
        public BackupGiveUp(string message) : base(message) { }
    }

    /// <summary>
    /// Carries no message or data; only its type matters to a catcher.
    /// </summary>
    internal sealed class BackupPause : Exception
    {
    }
}
