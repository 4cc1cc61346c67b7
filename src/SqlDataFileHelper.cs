/*
 * Gives an installer SQL Server 2012 lookups and actions. HKLM registry reads tell whether an
 * instance exists and where its data and backup folders lie. Thin file calls move database files,
 * and setup and `net start` run as child processes through Utility. Each database call opens its
 * own connection in Execute from the ConnectionString setting formatted with the instance name,
 * and any failure there becomes a logged false. ChangeSQLPassword instead lets its errors reach
 * the caller.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;

#endregion

namespace InstallDBHelper
{
    public class SqlDataFileHelper
    {
        /// <summary>
        /// Every registry path here is built under this HKLM key; the trailing backslash lets
        /// callers append a subkey name directly.
        /// </summary>
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";

        public static bool IsServerInstanceInstalled(string instanceName)
        {
            // Instance Names\SQL holds one value per installed instance, named after it, so a
            // missing key and a missing value both give false.
            return GetLocalMachineValue(SqlServerKey + @"Instance Names\SQL", instanceName) != null;
        }

        public static bool IsSqlServer2012Installed()
        {
            return Utility.HasLocalMachineRegistryKey(SqlServerKey + "110");
        }

        /// <summary>
        /// The DATA folder under the instance's SQLDataRoot, or null when the registry does not name one.
        /// </summary>
        public string GetSQLDataFolderPath(string instanceName)
        {
            var dataRoot = GetLocalMachineValue(SqlServerKey + "MSSQL11." + instanceName + @"\Setup", "SQLDataRoot");
            return dataRoot == null ? null : Path.Combine(dataRoot, "DATA");
        }

        public string GetSQLBackupFolderPath(string instanceName)
        {
            // The instance's registry folder is MSSQL11.<instance>, so for SQLEXPRESS this reads
            // MSSQL11.SQLEXPRESS\MSSQLServer; null when the key or value is absent.
            return GetLocalMachineValue(SqlServerKey + "MSSQL11." + instanceName + @"\MSSQLServer", "BackupDirectory");
        }

        private static string GetLocalMachineValue(string subKey, string valueName)
        {
            // The key is opened read-only and disposed after the one read; a value that is not a
            // string, such as a DWORD, also comes back as null through the as cast.
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }

        public bool FileExists(string fileSpec)
        {
            return File.Exists(fileSpec);
        }

        public void CopyFile(string sourceFileSpec, string destinationFileSpec)
        {
            // An existing destination is replaced rather than raising an error.
            File.Copy(sourceFileSpec, destinationFileSpec, true);
        }

        public void MoveFile(string sourceFileSpec, string destinationFileSpec)
        {
            // Unlike CopyFile, File.Move throws when the destination already exists.
            File.Move(sourceFileSpec, destinationFileSpec);
        }

        public void DeleteFile(FileInfo fileInfo)
        {
            fileInfo.Delete();
        }

        public IEnumerable<FileInfo> GetDirectoryFiles(string directoryPath)
        {
            return new DirectoryInfo(directoryPath).GetFiles();
        }

        public bool CreateDirectoryIfDoesntExist(string directoryPath)
        {
            try
            {
                // CreateDirectory succeeds on a folder that already exists and creates missing
                // parents, so true means the folder is there afterwards.
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogMsg(string.Format("Could not create the directory [{0}]: {1}", directoryPath, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Runs the SQL Server 2012 setup package from the program's folder with the configuration file.
        /// </summary>
        public bool InstallSQLServer2012ServerInstance(string configurationFile)
        {
            // The setup executable must sit beside this program's assembly; the quotes keep a
            // configuration path with spaces as one argument, and success means exit code 0.
            return Utility.StartProcessAndWait(
                Path.Combine(Utility.GetExecutingApplicationPath(), "SQLEXPR_x86_ENU.exe"),
                string.Format("/ConfigurationFile=\"{0}\"", configurationFile));
        }

        public static void StartSqlServerInstance(string instanceName)
        {
            // The result of StartProcessAndWait is discarded, so a failed start shows only in the
            // log.
            Utility.StartProcessAndWait("net", "start MSSQL$" + instanceName);
        }

        public bool IsDatabaseInstalled(string databaseName, string instanceName)
        {
            // False means either no such database or a failed query; only the log tells the two
            // apart.
            return Execute(instanceName, "Checking for database", databaseName, command =>
            {
                command.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @name";
                command.Parameters.AddWithValue("@name", databaseName);
                return (int) command.ExecuteScalar() > 0;
            });
        }

        public bool AttachDatabase(string mdfFileSpec, string databaseName, string instanceName)
        {
            return Execute(instanceName, "Attaching database", databaseName, command =>
            {
                // Only @filename1 is given; success is simply that ExecuteNonQuery threw nothing.
                command.CommandText = "sp_attach_db";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@dbname", databaseName);
                command.Parameters.AddWithValue("@filename1", mdfFileSpec);
                command.ExecuteNonQuery();
                return true;
            });
        }

        private static string GetConnectionString(string instanceName)
        {
            // The setting is a format string with {0} for the instance, e.g. `Data
            // Source=.\{0};...` with SQLEXPRESS gives `Data Source=.\SQLEXPRESS`; a missing
            // setting makes string.Format throw.
            return string.Format(ConfigurationManager.AppSettings["ConnectionString"], instanceName);
        }

        /// <summary>
        /// Runs the command on the instance through the ConnectionString of the program's configuration.
        /// A failure is logged and gives false.
        /// </summary>
        private static bool Execute(string instanceName, string operation, string databaseName,
            Func<SqlCommand, bool> run)
        {
            try
            {
                // Building the connection string inside the try means a missing setting is logged
                // like any other failure; run receives a command bound to the already opened
                // connection.
                using (var connection = new SqlConnection(GetConnectionString(instanceName)))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    return run(command);
                }
            }
            catch (Exception ex)
            {
                Utility.LogMsg(string.Format("{0} [{1}] on Server Instance [{2}] failed with error [{3}].",
                    operation, databaseName, instanceName, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Logs in as sa with the old password and changes it to the new one. Throws when that fails.
        /// </summary>
        public static void ChangeSQLPassword(string instanceName, string oldPassword, string newPassword)
        {
            // Only DataSource is taken from the configured string; its user, password and every
            // other setting are replaced or dropped.
            var builder = new SqlConnectionStringBuilder(GetConnectionString(instanceName));
            SqlConnection.ChangePassword(new SqlConnectionStringBuilder
            {
                DataSource = builder.DataSource,
                UserID = "sa",
                Password = oldPassword
            }.ConnectionString, newPassword);
        }
    }
}
