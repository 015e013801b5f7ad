using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Starts a program in the active console session with the token of the first running process
    /// there, so a service account can start the client for the logged-on user.
    /// </summary>
    public static class RunAs
    {
        private const uint TokenAssignPrimary = 0x1;
        private const uint TokenDuplicate = 0x2;
        private const uint TokenQuery = 0x8;
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUserW(IntPtr token, string applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
            string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns false, with the Win32 error logged, when a step fails.
        /// </summary>
        public static bool StartProcess(string path, string cmdline)
        {
            var sessionId = ProcessExtensions.WTSGetActiveConsoleSessionId();
            var token = IntPtr.Zero;
            var primaryToken = IntPtr.Zero;
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    if (process.SessionId == sessionId && TryOpenProcessToken(process, out token))
                        break;
                }
                if (token == IntPtr.Zero)
                    return Failed("OpenProcessToken");
                if (!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                    return Failed("DuplicateTokenEx");
                var startupInfo = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                var commandLine = new StringBuilder("\"" + path + "\" " + cmdline);
                if (!CreateProcessAsUserW(primaryToken, path, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                    Path.GetDirectoryName(path), ref startupInfo, out var processInformation))
                    return Failed("CreateProcessAsUser");
                Log.Info("Started " + path + " as process " + processInformation.dwProcessId, "RunAs");
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return true;
            }
            finally
            {
                if (token != IntPtr.Zero)
                    CloseHandle(token);
                if (primaryToken != IntPtr.Zero)
                    CloseHandle(primaryToken);
            }
        }

        private static bool TryOpenProcessToken(Process process, out IntPtr token)
        {
            token = IntPtr.Zero;
            try
            {
                return OpenProcessToken(process.Handle, TokenAssignPrimary | TokenDuplicate | TokenQuery, out token);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                // A protected process, or one that has just exited: try the next.
                return false;
            }
        }

        private static bool Failed(string step)
        {
            var error = Marshal.GetLastWin32Error();
            Log.Error(step + " failed: " + error + " " + new Win32Exception(error).Message, "RunAs");
            return false;
        }
    }
}
