/*
 * Small helpers shared by the installer code: logging to standard output, running a child program
 * to completion, and checks of the registry and of the installed msi.dll version.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

#endregion

namespace InstallDBHelper
{
    public static class Utility
    {
        public static void LogMsg(string message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>
        /// Starts the file without a shell and waits for it. True only when it exits with code 0.
        /// </summary>
        public static bool StartProcessAndWait(string file, string arguments)
        {
            try
            {
                // Without the shell the file is started as an executable, not opened by file
                // association; a missing file throws and is logged as false.
                using (var process = Process.Start(new ProcessStartInfo(file, arguments) {UseShellExecute = false}))
                {
                    process.WaitForExit();
                    LogMsg(string.Format("[{0} {1}] exited with code {2}", file, arguments, process.ExitCode));
                    // Any non-zero exit code counts as failure, and so does a process that cannot
                    // be started.
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LogMsg(string.Format("Could not start [{0}]: {1}", file, ex.Message));
                return false;
            }
        }

        public static bool HasLocalMachineRegistryKey(string subKey)
        {
            // Only existence is checked; the opened key is disposed at once.
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// True when msi.dll in the Windows system folder has a file version of at least major.minor.
        /// </summary>
        public static bool HasWindowsInstallerInstalled(int major, int minor)
        {
            var msiFile = Path.Combine(Environment.SystemDirectory, "msi.dll");
            if (!File.Exists(msiFile))
                return false;

            var versionInfo = FileVersionInfo.GetVersionInfo(msiFile);
            // Only major and minor take part: a file at 4.5.6001 against (4, 5) compares 4.5 with
            // 4.5 and gives true, while 3.1 gives false.
            return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart) >= new Version(major, minor);
        }

        public static string GetExecutingApplicationPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
