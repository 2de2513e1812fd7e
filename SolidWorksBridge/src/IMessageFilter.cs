/*
 * Declares COM's standard message filter interface by its fixed IID; PreserveSig makes each method
 * hand back its int code as is instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace SybeTo {
  [ComImport, Guid("00000016-0000-0000-C000-000000000046"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IMessageFilter {
    [PreserveSig] int HandleInComingCall(int type, IntPtr caller, int tick, IntPtr info);
    [PreserveSig] int RetryRejectedCall(IntPtr callee, int tick, int reject);
    [PreserveSig] int MessagePending(IntPtr callee, int tick, int pending);
  }
}
