/*
 * Runs the built program under Mono in isolation. Tests seed registry values with SetValue, call
 * Run and read Output. Disposal kills any engine processes that recorded their ids under the
 * folder, then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace InstallDBHelper.Tests
{
    /// <summary>
    /// A fresh working folder holding a copy of the built program, and a fresh registry folder, in which
    /// InstallDBHelper.exe runs as an installation package runs it. Disposing stops the engines started there.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        /// <summary>
        /// Four levels up from the test's output folder; bin and stubs are looked for directly
        /// under it.
        /// </summary>
        public static readonly string Root =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "InstallDBHelper." + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; }

        public ProgramRun()
        {
            Directory.CreateDirectory(Folder);
            foreach (var exe in Directory.GetFiles(Path.Combine(Root, "bin"), "*.exe"))
                File.Copy(exe, PathOf(Path.GetFileName(exe)));
            // {0} stays in the stored value so the program fills in the instance name itself;
            // Escape keeps the value's quotes and angle brackets valid inside the XML attribute.
            File.WriteAllText(PathOf("InstallDBHelper.exe.config"),
                "<configuration><appSettings><add key=\"ConnectionString\" value=\"" +
                SecurityElement.Escape(ConnectionString("{0}", "<OLD_SQL_SERVER_PASSWORD>")) +
                "\" /></appSettings></configuration>");
        }

        public static string ConnectionString(string instance, string password)
        {
            return @"Data Source=.\" + instance + ";User ID=sa;Password=" + password + ";Pooling=false";
        }

        /// <summary>The exit code as the program returns it: -1 where a process sees 255.</summary>
        public int Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "InstallDBHelper.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true};
            // Mono keeps its emulated registry where MONO_REGISTRY_PATH points, so all runs of one
            // ProgramRun share the same keys and no run touches another's.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = PathOf("registry");
            // Putting stubs first on PATH, with the Unix separator, makes `net` and other programs
            // started by bare name resolve there.
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                // Output is drained before waiting so a child that fills the pipe cannot block the
                // wait.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The sbyte cast maps the process's 0–255 code back to the program's signed value,
                // e.g. 255 becomes -1.
                return (sbyte) process.ExitCode;
            }
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public string WriteFile(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
            return PathOf(name);
        }

        public string KeyFolder(string subKey)
        {
            return Path.Combine(PathOf("registry"), "LocalMachine", subKey.ToLowerInvariant().Replace('\\', '/'));
        }

        // An HKLM key with one string value, as Mono's registry emulation keeps it.
        public void SetValue(string subKey, string name, string value)
        {
            Directory.CreateDirectory(KeyFolder(subKey));
            // Writes the whole values.xml, so a key set twice keeps only its last value.
            File.WriteAllText(Path.Combine(KeyFolder(subKey), "values.xml"), string.Format(
                "<values><value name=\"{0}\" type=\"string\">{1}</value></values>", name, SecurityElement.Escape(value)));
        }

        public void Dispose()
        {
            // Engines keep running in the background after the program exits, so they are killed
            // before their folder is removed.
            StopEngines();
            Directory.Delete(Folder, true);
        }

        public void StopEngines()
        {
            foreach (var pidFile in Directory.GetFiles(Folder, "sqlservr.pid", SearchOption.AllDirectories))
            {
                try
                {
                    using (var engine = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))))
                    {
                        engine.Kill();
                        engine.WaitForExit();
                    }
                }
                catch (ArgumentException)
                {
                    // The engine has stopped already.
                }
            }
        }
    }
}
