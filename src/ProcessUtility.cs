/*
 * Win32 interop declarations for logging a user on, duplicating a token and starting a process
 * under that token, along with the structs and enums those calls take. Each extern returns false
 * on failure. Where SetLastError is true, Marshal.GetLastWin32Error gives the reason.
 */
using System;
using System.Runtime.InteropServices;

namespace Pulse.Services
{
    internal class ProcessUtility
    {
        /// <summary>
        /// This is the Win32 GENERIC_ALL right, suited to the desired-access argument of
        /// DuplicateTokenEx.
        /// </summary>
        public const int GENERIC_ALL_ACCESS = 0x10000000;

        /// <summary>
        /// Use this to release the process and thread handles returned in PROCESS_INFORMATION, and
        /// the tokens from LogonUser or DuplicateTokenEx.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The Ansi charset marshals the strings, including those inside STARTUPINFO, as ANSI. The
        /// token must be a primary token, such as one made by DuplicateTokenEx with TokenPrimary.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandle, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// ImpersonationLevel and dwTokenType are plain ints, so cast SECURITY_IMPERSONATION_LEVEL
        /// and TOKEN_TYPE values to int when calling.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx")]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes, int ImpersonationLevel, int dwTokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern bool LogonUser(string principal, string authority, string password, LogonTypes logonType, LogonProviders logonProvider, out IntPtr token);

        public enum LogonProviders : uint
        {
            Default = 0,
            WinNT35 = 1,
            WinNT40 = 2,
            WinNT50 = 3
        }

        public enum LogonTypes : uint
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            NetworkCleartext = 8,
            NewCredentials = 9
        }

        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessID;
            public int dwThreadID;
        }

        /// <summary>
        /// Length must hold Marshal.SizeOf of this struct.
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        /// <summary>
        /// Set cb to Marshal.SizeOf of this struct before calling CreateProcessAsUser. The fields
        /// follow the native layout in order, so do not reorder them or insert new ones.
        /// </summary>
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        public enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation = 2
        }
    }
}
