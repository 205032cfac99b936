using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Starts programs for the service: in its own context, or as the user logged on to a session
    /// with that user's token and environment. Each returns the started Process, or null when it
    /// could not be started (the reason is logged).
    /// </summary>
    public sealed class ProcessLauncher : IDisposable
    {
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;
        private const int StartfUseShowWindow = 0x00000001;
        private const short SwHide = 0;
        private const short SwShowNormal = 1;

        public static uint GetLoggedInUserSessionId()
        {
            return Utilities.NativeMethods.WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Starts the program in the service's own context, without a window; with waitForExit the
        /// call returns once it has ended.
        /// </summary>
        public Process LaunchProcess(string path, string arguments, bool waitForExit)
        {
            try
            {
                var process = Process.Start(new ProcessStartInfo(Path.GetFullPath(path), arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
                });
                if (waitForExit)
                {
                    process?.WaitForExit();
                }
                return process;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException || ex is InvalidOperationException)
            {
                LogUtil.Logger.Warn("Launch " + path + " failed. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Starts the program as the user of the active console session.
        /// </summary>
        public Process LaunchUserProcess(string path, string arguments, string workingDirectory, bool waitForExit, bool interactive)
        {
            return LaunchUserProcessOnSession(path, arguments, GetLoggedInUserSessionId(), workingDirectory, waitForExit, interactive);
        }

        /// <summary>
        /// Starts the program as the user logged on to the session, on that user's desktop; an
        /// interactive program shows its window. Without a working directory it runs in the
        /// program's folder.
        /// </summary>
        public Process LaunchUserProcessOnSession(string path, string arguments, uint sessionId, string workingDirectory,
            bool waitForExit, bool interactive = false)
        {
            if (!Utilities.NativeMethods.WTSQueryUserToken(sessionId, out var token))
            {
                LogUtil.Logger.Warn($"No user token for session {sessionId}, error {Marshal.GetLastWin32Error()}");
                return null;
            }
            var environment = IntPtr.Zero;
            try
            {
                if (!NativeMethods.CreateEnvironmentBlock(out environment, token, false))
                {
                    LogUtil.Logger.Warn($"No environment for the user of session {sessionId}, error {Marshal.GetLastWin32Error()}");
                    return null;
                }
                var startup = new StartupInfo
                {
                    Size = Marshal.SizeOf(typeof(StartupInfo)),
                    Desktop = "winsta0\\default",
                    Flags = StartfUseShowWindow,
                    ShowWindow = interactive ? SwShowNormal : SwHide
                };
                var flags = CreateUnicodeEnvironment | (interactive ? 0 : CreateNoWindow);
                if (!NativeMethods.CreateProcessAsUser(token, null, $"\"{path}\" {arguments}", IntPtr.Zero, IntPtr.Zero, false,
                        flags, environment, workingDirectory ?? Path.GetDirectoryName(path), ref startup, out var info))
                {
                    LogUtil.Logger.Warn($"Launch {path} on session {sessionId} failed, error {Marshal.GetLastWin32Error()}");
                    return null;
                }
                Utilities.NativeMethods.CloseHandle(info.Thread);
                Utilities.NativeMethods.CloseHandle(info.Process);
                var process = Process.GetProcessById(info.ProcessId);
                if (waitForExit)
                {
                    process.WaitForExit();
                }
                return process;
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environment);
                }
                Utilities.NativeMethods.CloseHandle(token);
            }
        }

        public void Dispose()
        {
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X;
            public int Y;
            public int XSize;
            public int YSize;
            public int XCountChars;
            public int YCountChars;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            public short Reserved2;
            public IntPtr Reserved2Pointer;
            public IntPtr StdInput;
            public IntPtr StdOutput;
            public IntPtr StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr Process;
            public IntPtr Thread;
            public int ProcessId;
            public int ThreadId;
        }

        private static class NativeMethods
        {
            [DllImport("userenv.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

            [DllImport("userenv.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DestroyEnvironmentBlock(IntPtr environment);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
                IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
                IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);
        }
    }
}
