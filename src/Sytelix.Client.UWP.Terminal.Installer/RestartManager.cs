namespace Sytelix.Client.UWP.Terminal.Installer
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Starts a program as the signed-in desktop user from an elevated process, with the token of
    /// the shell's process (Explorer).
    /// </summary>
    public static class RestartManager
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_PRIMARY_ACCESS = 0x0001 | TOKEN_DUPLICATE | 0x0008 | 0x0080 | 0x0100; // assign primary, duplicate, query, adjust default, adjust session id
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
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

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr hToken, int dwLogonFlags, string lpApplicationName, string lpCommandLine, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Starts fileName with "-uninstall", not elevated. Throws Win32Exception when there is no
        /// shell or its token can't be used.
        /// </summary>
        public static void RunAsDesktopUser(string fileName)
        {
            IntPtr shellWindow = GetShellWindow();
            if (shellWindow == IntPtr.Zero)
            {
                throw new Win32Exception("No desktop shell is running");
            }

            IntPtr shellProcess = IntPtr.Zero, shellToken = IntPtr.Zero, primaryToken = IntPtr.Zero;
            try
            {
                GetWindowThreadProcessId(shellWindow, out uint shellProcessId);
                shellProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellProcessId);
                if (shellProcess == IntPtr.Zero
                    || !OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken)
                    || !DuplicateTokenEx(shellToken, TOKEN_PRIMARY_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                if (!CreateProcessWithTokenW(primaryToken, 0, fileName, $"\"{fileName}\" -uninstall", 0, IntPtr.Zero, Path.GetDirectoryName(fileName), ref startupInfo, out PROCESS_INFORMATION processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
            }
            finally
            {
                foreach (IntPtr handle in new[] { primaryToken, shellToken, shellProcess })
                {
                    if (handle != IntPtr.Zero)
                    {
                        CloseHandle(handle);
                    }
                }
            }
        }
    }
}
