/*
 * End-to-end tests of InstallDBHelper.exe's command-line options, each in a fresh ProgramRun with
 * registry values and files set up beforehand, judged by exit code, output and the files left
 * behind.
 */
using System.IO;
using System.Linq;
using Xunit;
using static InstallDBHelper.Tests.ProgramRun;

namespace InstallDBHelper.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UsageAndExitCodes()
        {
            using var run = new ProgramRun();
            // Each option's exit code is checked: 0 for the usage text, 1 with no option at all.
            Assert.Equal(0, run.Run("/?"));
            Assert.Contains("/installServer [InstanceName]", run.Output);
            Assert.Equal(1, run.Run());
            Assert.Equal(-1, run.Run("/InstallServer"));
        }

        [Fact]
        public void DeleteRemainingMdfKeepsTheDatabaseFilesOfAnInstanceNoLongerInstalled()
        {
            using var run = new ProgramRun();
            // Only the instance's data root is registered, not its Instance Names entry, so the
            // program sees the instance as no longer installed.
            run.SetValue(SqlServerKey + @"MSSQL11.SQLEXPRESS\Setup", "SQLDataRoot", run.PathOf("MSSQL"));
            var data = Directory.CreateDirectory(run.PathOf("MSSQL/DATA")).FullName;
            foreach (var name in new[] {"Sales.mdf", "OldSALES_log.ldf", "Other.mdf", "notes.txt"})
                File.WriteAllText(Path.Combine(data, name), "");

            // Files whose names contain the database name in any case survive whatever their
            // extension; Other.mdf and notes.txt are deleted.
            Assert.Equal(0, run.Run("/delete_remaining_mdf", "sales", "SQLEXPRESS"));
            Assert.Equal(new[] {"OldSALES_log.ldf", "Sales.mdf"}, Directory.GetFiles(data).Select(Path.GetFileName).OrderBy(n => n));

            File.WriteAllText(Path.Combine(data, "Other.mdf"), "");
            run.SetValue(SqlServerKey + @"Instance Names\SQL", "SQLEXPRESS", "MSSQL11.SQLEXPRESS");
            // Once the instance is registered, the same call leaves Other.mdf in place.
            Assert.Equal(0, run.Run("/delete_remaining_mdf", "sales", "SQLEXPRESS"));
            Assert.True(File.Exists(Path.Combine(data, "Other.mdf")));
        }

        [Fact]
        public void MoveToBackupCopiesOverTheDefaultDatabaseBackup()
        {
            using var run = new ProgramRun();
            run.SetValue(SqlServerKey + @"MSSQL11.SQLEXPRESS\MSSQLServer", "BackupDirectory", run.PathOf("Backup"));
            // A missing source file exits -1; the test never creates Backup, so the first
            // successful run has to.
            Assert.Equal(-1, run.Run("/moveToBackup", run.PathOf("missing.bak"), "SQLEXPRESS"));

            var bak = run.WriteFile("Sales.bak", "first");
            Assert.Equal(0, run.Run("/moveToBackup", bak, "SQLEXPRESS"));
            Assert.Equal("first", File.ReadAllText(run.PathOf("Backup/DefaultDatabase.bak")));
            File.WriteAllText(bak, "second");
            // A second move replaces the earlier DefaultDatabase.bak instead of failing.
            Assert.Equal(0, run.Run("/moveToBackup", bak, "SQLEXPRESS"));
            Assert.Equal("second", File.ReadAllText(run.PathOf("Backup/DefaultDatabase.bak")));
        }

        [Fact]
        public void InstallDotNet2RunsThePackageOnlyWithoutTheKey()
        {
            using var run = new ProgramRun();
            var key = run.KeyFolder(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727");
            // The key starts absent, so the package runs and, by creating the key, makes the next
            // run skip it.
            Assert.Equal(0, run.Run("/installDotNet2"));
            Assert.Contains("NetFx20SP2_x86.exe", run.Output);
            Assert.True(Directory.Exists(key));

            Assert.Equal(0, run.Run("/installDotNet2"));
            Assert.DoesNotContain("NetFx20SP2_x86.exe", run.Output);
        }

        [Fact]
        public void InstallWindowsInstallerRunsTheInstallerBelowVersion45()
        {
            using var run = new ProgramRun();
            var ran = run.PathOf("installer.ran");
            string Installer(int exitCode) =>
                run.WriteFile("installer", "#!/bin/sh\necho \"$@\" > " + ran + "\nexit " + exitCode + "\n");
            // One chmod is enough: later Installer calls rewrite the same file, which keeps its
            // execute bit.
            System.Diagnostics.Process.Start("chmod", "+x " + Installer(3)).WaitForExit();
            // Without an installer path the run exits 1; a non-zero installer exit turns into -1.
            Assert.Equal(1, run.Run("/installWindowsInstaller"));
            Assert.Equal(-1, run.Run("/installWindowsInstaller", Installer(3)));
            Assert.Equal("/norestart /passive", File.ReadAllText(ran).Trim());

            // A stand-in's file version is 1.0; Mono's mscorlib.dll has 4.6.
            File.Copy(run.PathOf("NetFx20SP2_x86.exe"), run.PathOf("msi.dll"));
            // An msi.dll below 4.5 makes the installer run, and its exit 0 gives 0.
            Assert.Equal(0, run.Run("/installWindowsInstaller", Installer(0)));
            File.Delete(ran);
            File.Copy(typeof(object).Assembly.Location, run.PathOf("msi.dll"), true);
            // At 4.6 the version check is met, so the run succeeds without starting the installer,
            // as the absent ran file shows.
            Assert.Equal(0, run.Run("/installWindowsInstaller", Installer(0)));
            Assert.False(File.Exists(ran));
        }
    }
}
