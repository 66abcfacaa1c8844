using System.Runtime.InteropServices;

namespace Aldeto
{
    // The client runs inside a job object that ends it when the launcher's handle closes.
    internal static class Hardening
    {
        /// Job object whose processes are killed when its last handle closes; IntPtr.Zero on failure.
        public static IntPtr CreateKillOnCloseJob()
        {
            IntPtr job = Native.CreateJobObjectW(IntPtr.Zero, null);
            if (job == IntPtr.Zero) return IntPtr.Zero;
            var info = new Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION { LimitFlags = Native.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE };
            if (Native.SetInformationJobObject(job, Native.JobObjectExtendedLimitInformation, ref info,
                    (uint)Marshal.SizeOf<Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
                return job;
            Native.CloseHandle(job);
            return IntPtr.Zero;
        }

        /// Starts the client suspended, puts it in the job before any of its code runs, then resumes
        /// it. Returns the process handle, or IntPtr.Zero when it could not be started or contained.
        public static IntPtr LaunchHardened(string target, string workDir, IntPtr job)
        {
            var si = new Native.STARTUPINFOW { cb = (uint)Marshal.SizeOf<Native.STARTUPINFOW>() };
            if (!Native.CreateProcessW(target, "\"" + target + "\"", IntPtr.Zero, IntPtr.Zero, false,
                    Native.CREATE_SUSPENDED, IntPtr.Zero, workDir, ref si, out var pi))
                return IntPtr.Zero;
            // A client that cannot be contained is never resumed.
            if (job == IntPtr.Zero || !Native.AssignProcessToJobObject(job, pi.hProcess))
            {
                Native.TerminateProcess(pi.hProcess, 1);
                Native.CloseHandle(pi.hThread);
                Native.CloseHandle(pi.hProcess);
                return IntPtr.Zero;
            }
            Native.ResumeThread(pi.hThread);
            Native.CloseHandle(pi.hThread);
            return pi.hProcess;
        }
    }
}
