/*
 * Asks Windows to restart the local machine through the advapi32 InitiateShutdown call, forcing
 * both other processes and itself and giving an operating-system reconfiguration reason. It turns
 * the native return code into a message for the caller: null for success or for a shutdown already
 * in progress, and otherwise text that names the cause or shows the code in hex.
 */
using System;
using System.Runtime.InteropServices;
using static Privobex.AH;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    internal static class WindowsServerRestarter
    {
        private static class NativeMethods
        {
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitiateShutdown")]
            public static extern uint InitiateShutdown([MarshalAs(UnmanagedType.LPWStr)]string lpMachineName, [MarshalAs(UnmanagedType.LPWStr)]string lpMessage, uint dwGracePeriod, uint dwShutdownFlags, uint dwReason);
        }

        private const uint SHUTDOWN_FORCE_OTHERS = 0x00000001;
        private const uint SHUTDOWN_FORCE_SELF = 0x00000002;
        private const uint SHUTDOWN_RESTART = 0x00000004;
        private const uint SHTDN_REASON_MAJOR_OPERATINGSYSTEM = 0x00020000;
        private const uint SHTDN_REASON_MINOR_RECONFIG = 0x00000004;

        private const uint ERROR_ACCESS_DENIED = 5;
        private const uint ERROR_INVALID_FUNCTION = 1;
        private const uint ERROR_SHUTDOWN_IN_PROGRESS = 1115;
        private const uint ERROR_SHUTDOWN_IS_SCHEDULED = 1190;
        private const uint ERROR_SHUTDOWN_USERS_LOGGED_ON = 1191;

        /// <summary>
        /// Runs on the agent when invoked remotely, so Environment.MachineName names the agent
        /// machine that is restarted.
        /// </summary>
        public static string InitiateShutdown(string message, int gracePeriod)
        {
            uint error = NativeMethods.InitiateShutdown(Environment.MachineName, message, (uint)gracePeriod, SHUTDOWN_RESTART | SHUTDOWN_FORCE_OTHERS | SHUTDOWN_FORCE_SELF, SHTDN_REASON_MAJOR_OPERATINGSYSTEM | SHTDN_REASON_MINOR_RECONFIG);
            if (error == 0)
                return null;

            // The in-progress code maps to null, so the caller treats it like success. Codes not
            // listed fall to Default as eight hex digits, e.g. 87 becomes "Could not initiate
            // shutdown. Error code: 00000057".
            return Switch<uint, string>(error)
                .Case(ERROR_ACCESS_DENIED, "The current user does not have permission to initiate a restart.")
                .Case(ERROR_INVALID_FUNCTION, "The server does not support a shutdown interface.")
                .Case(ERROR_SHUTDOWN_IN_PROGRESS, null)
                .Case(ERROR_SHUTDOWN_IS_SCHEDULED, "A shutdown is already scheduled on the server.")
                .Case(ERROR_SHUTDOWN_USERS_LOGGED_ON, "Users are logged on and forcing is disabled.")
                .Default("Could not initiate shutdown. Error code: " + error.ToString("X8"))
                .End();
        }
    }
}
