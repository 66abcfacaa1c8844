/*
 * Reports whether the current process is being debugged by running five checks in order and
 * returning true at the first one that fires.
 */
using System;

namespace Aldeto
{
    internal static class AntiDebug
    {
        /// <summary>
        /// Information-class selectors passed to NtQueryInformationProcess.
        /// </summary>
        const int ProcessDebugPort = 7;
        const int ProcessDebugObjectHandle = 0x1e;
        const int ProcessDebugFlags = 0x1f;

        public static bool IsBeingDebugged()
        {
            if (Native.IsDebuggerPresent()) return true;

            bool remote = false;
            Native.CheckRemoteDebuggerPresent(Native.GetCurrentProcess(), ref remote);
            if (remote) return true;

            IntPtr self = Native.GetCurrentProcess();

            IntPtr info = IntPtr.Zero;
            // Status 0 means success; a nonzero debug port means a debugger is attached.
            if (Native.NtQueryInformationProcess(self, ProcessDebugPort, ref info, (uint)IntPtr.Size, IntPtr.Zero) == 0 && info != IntPtr.Zero)
                return true;

            IntPtr handle = IntPtr.Zero;
            if (Native.NtQueryInformationProcess(self, ProcessDebugObjectHandle, ref handle, (uint)IntPtr.Size, IntPtr.Zero) == 0 && handle != IntPtr.Zero)
                return true;

            // Starts nonzero so that a failed call is not read as a debugger. Only 4 bytes are
            // filled, and a zero flag there indicates an attached debugger.
            IntPtr inherit = (IntPtr)0x1;
            if (Native.NtQueryInformationProcess(self, ProcessDebugFlags, ref inherit, sizeof(uint), IntPtr.Zero) == 0 && inherit == IntPtr.Zero)
                return true;

            return false;
        }
    }
}
