/*
 * Drives the program's SQL Server commands as separate runs of one ProgramRun and checks exit
 * codes, console output, key folders, files and logins. Each test builds state in order: a server
 * is installed before a database attach or security upgrade can succeed, and later runs check that
 * repeats are detected.
 */
using System.Data.SqlClient;
using System.IO;
using Xunit;
using static InstallDBHelper.Tests.ProgramRun;

namespace InstallDBHelper.Tests
{
    /// <summary>
    /// Through the SQL Server stand-ins of stubs/; one class, so that one engine at a time holds the Browser's port.
    /// </summary>
    public class SqlServerTests
    {
        private static readonly string Configuration = Path.Combine(Root, "stubs", "ConfigurationFile.ini");

        /// <summary>
        /// Opening the connection is the whole check, because a rejected password surfaces as a
        /// SqlException.
        /// </summary>
        private static void Login(string password)
        {
            using (var connection = new SqlConnection(ConnectionString("SQLEXPRESS", password)))
                connection.Open();
        }

        [Fact]
        public void InstallServerInstallsOrUpgradesThroughSetup()
        {
            using var run = new ProgramRun();
            Assert.Equal(1, run.Run("/installServer", "SQLEXPRESS", Configuration));
            // The first configuration drives a fresh install, so a missing one fails before any
            // key folder is written.
            Assert.Equal(-1, run.Run("/installServer", "SQLEXPRESS", "missing.ini", Configuration));
            Assert.False(Directory.Exists(run.KeyFolder(SqlServerKey)));

            // Installing needs only the first file, so a missing second file still gives 0.
            Assert.Equal(0, run.Run("/installServer", "SQLEXPRESS", Configuration, "missing.ini"));
            Login("<OLD_SQL_SERVER_PASSWORD>");
            // With the server already present, neither configuration file is read.
            Assert.Equal(0, run.Run("/installServer", "SQLEXPRESS", "missing.ini", "missing.ini"));
            Assert.Contains("is already installed on this machine", run.Output);

            // Deleting the versioned key folder makes the install look older, so the second file
            // now drives an upgrade.
            Directory.Delete(run.KeyFolder(SqlServerKey + "110"));
            Assert.Equal(0, run.Run("/installServer", "SQLEXPRESS", "missing.ini", Configuration));
            Assert.Contains("Performing upgrade", run.Output);
        }

        [Fact]
        public void InstallDatabaseMovesAndAttachesTheMdfOnce()
        {
            using var run = new ProgramRun();
            var mdf = run.WriteFile("Sales.mdf", "data");
            Assert.Equal(-1, run.Run("/installDatabase", mdf, "Sales", "SQLEXPRESS"));
            Assert.Equal(0, run.Run("/installServer", "SQLEXPRESS", Configuration, Configuration));
            run.StopEngines();
            Assert.Equal(-1, run.Run("/installDatabase", run.PathOf("Missing.mdf"), "Missing", "SQLEXPRESS"));

            Assert.Equal(0, run.Run("/installDatabase", mdf, "Sales", "SQLEXPRESS"));
            // The attach moves the mdf into the instance's DATA folder rather than leaving the
            // source behind.
            Assert.False(File.Exists(mdf));
            Assert.True(File.Exists(run.PathOf("SQL/MSSQL11.SQLEXPRESS/MSSQL/DATA/Sales.mdf")));
            // Attaching again reports the existing database and still returns 0.
            Assert.Equal(0, run.Run("/installDatabase", mdf, "Sales", "SQLEXPRESS"));
            Assert.Contains("Database is already installed", run.Output);
        }

        [Fact]
        public void UpgradeSqlSecurityChangesTheSaPasswordOnce()
        {
            using var run = new ProgramRun();
            Assert.Equal(-1, run.Run("/upgradeSQLSecurity", "SQLEXPRESS"));
            Assert.Equal(0, run.Run("/installServer", "SQLEXPRESS", Configuration, Configuration));

            Assert.Equal(0, run.Run("/upgradeSQLSecurity", "SQLEXPRESS"));
            Login("<NEW_SQL_SERVER_PASSWORD>");
            // 18456 is SQL Server's login-failed error, so the old password is rejected after the
            // change.
            Assert.Equal(18456, Assert.Throws<SqlException>(() => Login("<OLD_SQL_SERVER_PASSWORD>")).Number);
            // A second upgrade returns -1, which is the "once" in the test name.
            Assert.Equal(-1, run.Run("/upgradeSQLSecurity", "SQLEXPRESS"));
        }
    }
}
