namespace SybeTo
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// IMessageFilter that retries server-busy COM calls instead of failing them.
    /// The filter retries every 200 ms for up to 10 s before giving up.
    /// </summary>
    public sealed class ComRetryFilter : IMessageFilter, IDisposable
    {
        [DllImport("ole32.dll")]
        static extern int CoRegisterMessageFilter(IMessageFilter filter, out IMessageFilter previous);

        IMessageFilter previous;

        public ComRetryFilter()
        {
            CoRegisterMessageFilter(this, out previous);
        }

        int IMessageFilter.HandleInComingCall(int type, IntPtr caller, int tick, IntPtr info)
        {
            // Zero accepts every incoming call.
            return 0;
        }

        int IMessageFilter.RetryRejectedCall(IntPtr callee, int tick, int reject)
        {
            // A reject of 2 means retry later; returning 200 retries after 200 ms, while -1
            // cancels the call once 10 s have passed.
            return reject == 2 && tick < 10000 ? 200 : -1;
        }

        int IMessageFilter.MessagePending(IntPtr callee, int tick, int pending)
        {
            // Returning 2 lets pending messages get default processing while waiting.
            return 2;
        }

        public void Dispose()
        {
            IMessageFilter ignored;
            // This restores the filter that was in place before this one was registered.
            CoRegisterMessageFilter(previous, out ignored);
        }
    }
}
