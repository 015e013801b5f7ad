using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Terminal Services queries about the active console session.
    /// </summary>
    public static class ProcessExtensions
    {
        internal const uint NoSession = 0xFFFFFFFF;
        private const int WTSConnectState = 8;
        private const int WTSActive = 0;

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// True when a user is logged on to the active console session.
        /// </summary>
        public static bool HasActiveSession()
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == NoSession)
                return false;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WTSConnectState, out var buffer, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                return Marshal.ReadInt32(buffer) == WTSActive;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
