/*
 * Command-line tool run during setup that picks one operation from its first argument and reports
 * the result as an exit code: 0 on success or help, 1 on too few arguments, and -1 on a failed
 * operation or unknown switch. Main reads the switch, checks the argument count and calls one
 * method. Those methods first check existing state (registry keys, installed instances, attached
 * databases, existing files), so a repeated run finds the work done and returns success. SQL
 * Server queries and file operations go through SqlDataFileHelper, partly through the injected
 * instance and partly through its static methods, and progress is written through Utility.LogMsg.
 */
#region

using System;
using System.IO;
using System.Threading;

#endregion

namespace InstallDBHelper
{
    public class DBInstaller
    {
        /// <summary>
        /// Used for the instance-level calls: attaching databases, finding data and backup folders,
        /// and moving, copying and deleting files. The static checks on SqlDataFileHelper do not go
        /// through it.
        /// </summary>
        private readonly SqlDataFileHelper _sqlDataFileHelper;
        /// <summary>
        /// These counts include the switch itself, so /installDatabase needs the switch plus three
        /// values.
        /// </summary>
        private const int RequiredNumberInstallArguments = 4;
        /// <summary>
        /// /upgradeSQLSecurity needs the switch plus the instance name.
        /// </summary>
        private const int RequiredNumberSQLPasswordArguments = 2;
        /// <summary>
        /// /installServer needs the switch plus the instance name, the install config path and the
        /// upgrade config path.
        /// </summary>
        private const int RequiredNumberServerInstallArguments = 4;

        /// <summary>
        /// The helper comes from outside; Main passes a new SqlDataFileHelper.
        /// </summary>
        public DBInstaller(SqlDataFileHelper sqlDataFileHelper)
        {
            _sqlDataFileHelper = sqlDataFileHelper;
        }

        /// <summary>
        /// Each branch below checks its own argument count, calls one operation, logs the outcome
        /// and maps it to an exit code. A failed operation sleeps two seconds after its last log
        /// line before returning -1.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var dbInstaller = new DBInstaller(new SqlDataFileHelper());

            // A null or empty argument list prints help and exits with 1. The count is logged only
            // when the array exists.
            if (args == null || args.Length == 0)
            {
                if (args != null)
                    Utility.LogMsg("Invalid number of arguments:  " + args.Length);
                dbInstaller.HelpMessage();
                return 1;
            }

            // Puts a space before each argument, so the log shows the whole command, e.g. "
            // /installDatabase a.mdf Db Inst".
            var strArgs = "";
            foreach (var str in args)
            {
                strArgs = strArgs + " " + str;
            }

            Utility.LogMsg(string.Format("Running InstallDBHelper.exe with {0} arguments.", args.Length));
            Utility.LogMsg(strArgs);

            // Help is shown when the first argument contains "/?" anywhere, ignoring case, and
            // this counts as success. The switches below are matched exactly and are
            // case-sensitive.
            if (args[0].IndexOf("/?", StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                dbInstaller.HelpMessage();
                return 0;
            }

            if (args[0].Equals("/installServer"))
            {
                Utility.LogMsg("Performing install server operation");
                if (args.Length < RequiredNumberServerInstallArguments)
                {
                    Utility.LogMsg(string.Format(
                        "Invalid number of arguments for this operation.  {0} arguments entered, this install operation requires {1}.  Exiting with exit code of '1'.",
                        args.Length, RequiredNumberServerInstallArguments));
                    dbInstaller.HelpMessage();
                    return 1;
                }
                // args[1], args[2] and args[3] are the instance name, install config path and
                // upgrade config path, in that order.
                if (!dbInstaller.InstallDatabaseServer(args[1], args[2], args[3]))
                {
                    Utility.LogMsg("Install Server operation failed.  Exiting with exit code of '-1'.");
                    Thread.Sleep(2000);
                    return -1;
                }

                Utility.LogMsg("Install Server task successfully completed...");
                return 0;
            }
            if (args[0].Equals("/installDatabase"))
            {
                Utility.LogMsg("Performing install database operation");
                if (args.Length < RequiredNumberInstallArguments)
                {
                    Utility.LogMsg(string.Format(
                        "Invalid number of arguments for this operation.  {0} arguments entered, this install operation requires {1}.  Exiting with exit code of '1'.",
                        args.Length, RequiredNumberInstallArguments));
                    dbInstaller.HelpMessage();
                    return 1;
                }
                // The arguments are the MDF path, the database name and the instance name, the
                // order InstallDatabase takes them.
                if (!dbInstaller.InstallDatabase(args[1], args[2], args[3]))
                {
                    Utility.LogMsg("Install DB operation failed.  Exiting with exit code of '-1'.");
                    Thread.Sleep(2000);
                    return -1;
                }
                Utility.LogMsg("Install successfully completed...");
                return 0;
            }
            if (args[0].Equals("/upgradeSQLSecurity"))
            {
                Utility.LogMsg("Upgrading SQL Server Security");
                if (args.Length < RequiredNumberSQLPasswordArguments)
                {
                    Utility.LogMsg(string.Format(
                        "Invalid number of arguments for this operation.  {0} arguments entered, this install operation requires {1}.  Exiting with exit code of '1'.",
                        args.Length, RequiredNumberSQLPasswordArguments));
                    dbInstaller.HelpMessage();
                    return 1;
                }
                if (!dbInstaller.UpgradePassword(args[1]))
                {
                    Utility.LogMsg("Upgrade SQL Password operation failed.  Exiting with exit code of '-1'.");
                    Thread.Sleep(2000);
                    return -1;
                }
                Utility.LogMsg("Upgrade SQL Security successfully completed...");
                return 0;
            }
            // Once it has two values, this branch always returns 0, because RemoveRemainingMdf
            // reports no result.
            if (args[0].Equals("/delete_remaining_mdf"))
            {
                if (args.Length < 3)
                {
                    dbInstaller.HelpMessage();
                    return 1;
                }
                // The arguments are the database name, then the instance name.
                dbInstaller.RemoveRemainingMdf(args[1], args[2]);
                return 0;
            }
            if (args[0].Equals("/moveToBackup"))
            {
                if (args.Length < 3)
                {
                    dbInstaller.HelpMessage();
                    return 1;
                }
                // The arguments are the backup file path, then the instance name.
                if (!dbInstaller.MoveBackupFileToBackupDirectory(args[1], args[2]))
                {
                    Utility.LogMsg("Move backup file to SQL backup directory failed.  Exiting with exit code of '-1'");
                    Thread.Sleep(2000);
                    return -1;
                }
                Utility.LogMsg("Move backup file to SQL backup directory successfully completed...");
                return 0;
            }
            // This switch takes no further arguments, so there is no count check.
            if (args[0].Equals("/installDotNet2"))
            {
                if (!dbInstaller.InstallDotNet2())
                {
                    Utility.LogMsg("Failed to install .Net");
                    Thread.Sleep(2000);
                    return -1;
                }

                Utility.LogMsg("Installation of .Net successful");
                return 0;
            }

            if (args[0].Equals("/installWindowsInstaller"))
            {
                if (args.Length < 2)
                {
                    Utility.LogMsg("/installWindowsInstaller requires an argument for the installation executable");
                    dbInstaller.HelpMessage();
                    return 1;
                }
                if (!dbInstaller.InstallWindowsInstaller(args[1]))
                {
                    Utility.LogMsg("Failed to install Windows Installer");
                    Thread.Sleep(2000);
                    return -1;
                }

                Utility.LogMsg("Windows Installer task successful");
                return 0;
            }

            // An unknown switch prints help and exits with -1, unlike a short argument list, which
            // exits with 1.
            dbInstaller.HelpMessage();
            return -1;
        }

        private bool InstallWindowsInstaller(string installExePath)
        {
            // If version 4.5 is already present there is nothing to install, and this counts as
            // success. Otherwise the given executable runs with the no-restart and passive flags,
            // and its wait result becomes the return value.
            if (Utility.HasWindowsInstallerInstalled(4, 5))
            {
                Utility.LogMsg("Windows Installer 4.5 already installed on this machine");
                return true;
            }
            return
                Utility.StartProcessAndWait(installExePath,
                    "/norestart /passive");
        }

        private bool InstallDotNet2()
        {
            // Presence of .NET 2.0 is judged only by this registry key. When the key is missing,
            // the installer expected next to this executable runs with passive, no-restart flags.
            if (Utility.HasLocalMachineRegistryKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727"))
            {
                Utility.LogMsg(".Net 2.0 already installed on this machine");
                return true;
            }
            
            return Utility.StartProcessAndWait(Path.Combine(Utility.GetExecutingApplicationPath(),
                "NetFx20SP2_x86.exe"), "/passive /norestart");
        }

        private bool InstallDatabaseServer(string serverInstance, string configFileInstallPath,
            string configFileUpgradePath)
        {
            try
            {
                // This instance check runs once and feeds both decisions below.
                var instanceAlreadyInstalled = SqlDataFileHelper.IsServerInstanceInstalled(serverInstance);

                // There are three cases. If SQL Server 2012 and the instance are both present,
                // nothing is done. If the instance is present without 2012, it is upgraded with
                // the upgrade config. If there is no instance, a fresh install uses the install
                // config, even when 2012 itself is present.
                if (SqlDataFileHelper.IsSqlServer2012Installed() && instanceAlreadyInstalled)
                {
                    Utility.LogMsg(
                        string.Format("SQL Server 2012 Server Instance [{0}] is already installed on this machine",
                            serverInstance));
                    return true;
                }

                if (instanceAlreadyInstalled)
                {
                    Utility.LogMsg(
                        string.Format("SQL Server instance [{0}] is already installed.  Performing upgrade",
                            serverInstance));
                }

                return
                    _sqlDataFileHelper.InstallSQLServer2012ServerInstance(instanceAlreadyInstalled
                        ? configFileUpgradePath
                        : configFileInstallPath);
            }
            catch (Exception ex)
            {
                // Any exception from the checks or the install is logged and returned as false, so
                // Main exits with -1 instead of stopping on the exception.
                Utility.LogMsg("InstallDatabaseServer task failed with exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Usage text goes to standard output, not to Utility.LogMsg like the rest of the tool's
        /// messages.
        /// </summary>
        public void HelpMessage()
        {
            Console.Out.WriteLine(
                "/installServer [InstanceName] [ConfigurationFileInstallPath] [ConfigurationFileUpgradePath] Install or upgrade a SQL Server 2012 server instance.");
            Console.Out.WriteLine(
                "/installDatabase [mdf spec] [DBName] [DB Instance] Install a db with the specified name based on the by the Mdf spec.");
            Console.Out.WriteLine(
                "/delete_remaining_mdf [DBName] [DB Instance] Remove all MDF files except for the specified db before the MSDE install.");
            Console.Out.WriteLine(
                "/moveToBackup [bak file spec] [DB Instance] Moves backup file to the backup file directory for specified database.");
            Console.Out.WriteLine("/installDotNet2 Checks for .Net 2.0 and silently installs if necessary");
            Console.Out.WriteLine("/installWindowsInstaller [WindowsInstallerInstallExe] Checks for 4.5 installer and requires if necessary");
            Console.Out.WriteLine(
                "/upgradeSQLSecurity [DB Instance] Updates the SQL Server Instance password to a password that is compliant with Microsoft Strong Password rules");
        }

        public bool UpgradePassword(string instanceName)
        {
            Utility.LogMsg(string.Format("Upgrading SQL Password for Server Instance [{0}]", instanceName));
            // The change is tried only on an installed instance. A missing instance returns false
            // before anything is changed.
            if (!SqlDataFileHelper.IsServerInstanceInstalled(instanceName))
            {
                Utility.LogMsg(string.Format(
                    "Could not updated SQL Server password because ServerInstance '{0}' was not installed.",
                    instanceName));
                return false;
            }

            try
            {
                // The helper receives the instance name plus fixed current and replacement
                // password strings. Any exception it throws is logged and reported as false.
                SqlDataFileHelper.ChangeSQLPassword(instanceName, "<OLD_SQL_SERVER_PASSWORD>",
                    "<NEW_SQL_SERVER_PASSWORD>");
            }
            catch (Exception ex)
            {
                Utility.LogMsg(string.Format("Upgrade SQL Password failed with error [{0}].", ex.Message));
                return false;
            }

            Utility.LogMsg("Upgrade of SQL Password completed...");
            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: require the instance, start it, stop early if the
        /// database is already attached, move the MDF into the instance data folder, then attach.
        /// The move updates strMdfFileSpec through ref, so the attach uses the file's location in
        /// the data folder, not the path given on the command line.
        /// </summary>
        public bool InstallDatabase(string strMdfFileSpec, string strDatabaseName, string strInstanceName)
        {
            if (!SqlDataFileHelper.IsServerInstanceInstalled(strInstanceName))
            {
                Utility.LogMsg(string.Format("Could not install DB because ServerInstance '{0}' was not installed.",
                    strInstanceName));
                return false;
            }

            SqlDataFileHelper.StartSqlServerInstance(strInstanceName);

            if (_sqlDataFileHelper.IsDatabaseInstalled(strDatabaseName, strInstanceName))
            {
                Utility.LogMsg("Database is already installed.  No further action is required.");
                return true;
            }

            if (!MoveMdfFileToDataFolder(strInstanceName, ref strMdfFileSpec))
            {
                Utility.LogMsg("Failed to move Mdf file to Data Folder.  Install Database Failed");
                return false;
            }

            if (!_sqlDataFileHelper.AttachDatabase(strMdfFileSpec, strDatabaseName, strInstanceName))
            {
                Utility.LogMsg(string.Format(
                    "Failed to AttachDatabase:  Server Instance Name [{0}], Database Name [{1}], MDF File [{2}]",
                    strInstanceName, strDatabaseName, strMdfFileSpec));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Despite the name, the file is passed to the helper's CopyFile. A missing source, no
        /// backup folder or a folder that can't be created returns false, and any exception is
        /// logged and returns false.
        /// </summary>
        private bool MoveBackupFileToBackupDirectory(string bakFileSpec, string serverInstanceName)
        {
            try
            {
                if (!_sqlDataFileHelper.FileExists(bakFileSpec))
                {
                    Utility.LogMsg(string.Format("The backup file file [{0}] does not exist", bakFileSpec));
                    return false;
                }

                var strDirectory = _sqlDataFileHelper.GetSQLBackupFolderPath(serverInstanceName);
                // A null or empty backup folder path returns false without logging a reason.
                if (string.IsNullOrEmpty(strDirectory))
                    return false;

                Utility.LogMsg(string.Format("Moving the backup file to the directory [{0}]", strDirectory));
                if (!_sqlDataFileHelper.CreateDirectoryIfDoesntExist(strDirectory))
                {
                    Utility.LogMsg(string.Format(
                        "The directory [{0}] does not exist and could not be created",
                        strDirectory));
                    return false;
                }

                // The destination name is always DefaultDatabase.bak, whatever the source is
                // called. For example, C:\Setup\x.bak becomes DefaultDatabase.bak in the instance
                // backup folder.
                var destinationFile = Path.Combine(strDirectory, "DefaultDatabase.bak");
                Utility.LogMsg(string.Format("Moving the backup file [{0}] to the location [{1}]", bakFileSpec,
                    destinationFile));
                _sqlDataFileHelper.CopyFile(bakFileSpec, destinationFile);
            }
            catch (Exception ex)
            {
                Utility.LogMsg(string.Format(
                    "Failed to move the SQL backup file [{0}] to the Backup directory for the SQL Server [{1}] with error message[{2}].",
                    bakFileSpec, serverInstanceName, ex.Message));
                return false;
            }
            return true;
        }

        public void RemoveRemainingMdf(string strDatabaseName, string strInstanceName)
        {
            // Deletion goes ahead only when the instance is not reported as installed. An
            // installed instance returns at once and no files are touched.
            if (SqlDataFileHelper.IsServerInstanceInstalled(strInstanceName)) return;

            var strDirPath = _sqlDataFileHelper.GetSQLDataFolderPath(strInstanceName);
            // If no data folder path is found for the instance there is nothing to clean, so it
            // logs and returns.
            if (string.IsNullOrEmpty(strDirPath))
            {
                Utility.LogMsg(
                    "Could not remove any remaining MDF files because the server instance is no longer installed");
                return;
            }

            DeleteFileInFolder(strDatabaseName, strDirPath);
        }

        /// <summary>
        /// Keeps every file whose name contains the database name (a case-insensitive substring
        /// match) and deletes the rest. For example, with strDatabaseName "Sales", Sales.mdf,
        /// SALES_log.ldf and OldSalesCopy.mdf are kept and Other.mdf is deleted.
        /// </summary>
        public void DeleteFileInFolder(string strDatabaseName, string strDirPath)
        {
            try
            {
                foreach (var fileInfo in _sqlDataFileHelper.GetDirectoryFiles(strDirPath))
                {
                    if (fileInfo.Name.IndexOf(strDatabaseName, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        //It's a different Mdf file, delete it to allow a clean MDF attach from the install source document
                        _sqlDataFileHelper.DeleteFile(fileInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway. Files already deleted stay deleted, and the
                // error is only logged, so the caller can't tell it happened.
                Utility.LogMsg(string.Format("Exception [{0}] while deleting remaining mdf files in directory {1}",
                    ex.Message, strDirPath));
            }
        }

        /// <summary>
        /// Returns true only when the MDF ends up at the data-folder path. Once the source exists
        /// and has a file name, strMdfFileSpec is set to that path on return, even if the move
        /// failed.
        /// </summary>
        public bool MoveMdfFileToDataFolder(string strInstanceName, ref string strMdfFileSpec)
        {
            Utility.LogMsg("Moving MDF file to Data folder");
            if (!File.Exists(strMdfFileSpec))
            {
                Utility.LogMsg(string.Format("Could not find MDF file [{0}]", strMdfFileSpec));
                return false;
            }

            var strDataDirectory = _sqlDataFileHelper.GetSQLDataFolderPath(strInstanceName);
            var strFileName = Path.GetFileName(strMdfFileSpec);
            if (strFileName == null)
            {
                Utility.LogMsg("The MdfFileSpec argument does not specify a valid mdf file name");
                return false;
            }
            // For example, D:\Setup\App.mdf with the data folder C:\SQL\Data gives
            // C:\SQL\Data\App.mdf.
            var strDestMdfFileSpec = Path.Combine(strDataDirectory, strFileName);

            Utility.LogMsg(string.Format("The Target SQL Data directory is [{0}]", strDataDirectory));
            // An MDF already in the data folder is kept and the source is left where it is, so a
            // rerun doesn't overwrite the existing copy.
            if (!File.Exists(strDestMdfFileSpec))
            {
                Utility.LogMsg(string.Format("Moving MDF file [{0}] to SQL Data directory [{1}]", strMdfFileSpec,
                    strDataDirectory));

                try
                {
                    _sqlDataFileHelper.MoveFile(strMdfFileSpec, strDestMdfFileSpec);
                    Utility.LogMsg("MDF file successfully moved");
                }
                catch (IOException ex)
                {
                    // Only IOException is caught here; any other exception from the move leaves
                    // the method. After a caught failure, the final File.Exists check decides the
                    // result.
                    Utility.LogMsg(string.Format(
                        "IOException [{0}] while moving Mdf file to server instance data location [{1}].",
                        ex.Message, strDestMdfFileSpec));
                }
            }
            else
            {
                Utility.LogMsg(string.Format("MDF file [{0}] already exists.  No need to move MDF files from installation disk.",
                        strDestMdfFileSpec));
            }
            // The caller's path is switched to the destination before the check, so the attach
            // step uses the copy in the data folder.
            strMdfFileSpec = strDestMdfFileSpec;
            return File.Exists(strMdfFileSpec);
        }
    }
}
