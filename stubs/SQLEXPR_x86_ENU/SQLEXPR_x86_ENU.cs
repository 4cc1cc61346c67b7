// Stand-in for the SQL Server 2012 Express setup package (SQLEXPR_x86_ENU.exe), for runs on a machine
// without SQL Server. Run with /ConfigurationFile="<file>", it reads INSTANCENAME, INSTANCEDIR and SAPWD
// from that file (SQL Server's INI format) and does what setup does that the program and the engine see:
// it writes the instance's registry entries, makes its DATA and Backup folders, records the sa password
// for the engine stand-in (sqlservr.exe) and starts the service with `net start MSSQL$<instance>`.

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

internal static class SqlSetup
{
    private static int Main(string[] args)
    {
        var file = args.Where(a => a.StartsWith("/ConfigurationFile=", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Substring("/ConfigurationFile=".Length).Trim('"')).FirstOrDefault();
        if (file == null || !File.Exists(file))
        {
            Console.WriteLine("The configuration file [{0}] does not exist.", file);
            return 1;
        }

        var options = File.ReadAllLines(file).Select(l => l.Split(new[] {'='}, 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim().ToUpperInvariant(), p => p[1].Trim().Trim('"'));
        string instance, instanceDir, saPassword;
        if (!options.TryGetValue("INSTANCENAME", out instance))
        {
            Console.WriteLine("The configuration file [{0}] names no INSTANCENAME.", file);
            return 1;
        }
        options.TryGetValue("INSTANCEDIR", out instanceDir);
        options.TryGetValue("SAPWD", out saPassword);

        var root = Path.Combine(Path.GetFullPath(instanceDir ?? "."), "MSSQL11." + instance, "MSSQL");
        var data = Directory.CreateDirectory(Path.Combine(root, "DATA")).FullName;
        var backup = Directory.CreateDirectory(Path.Combine(root, "Backup")).FullName;
        const string sqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        SetValue(sqlServerKey + @"Instance Names\SQL", instance, "MSSQL11." + instance);
        Registry.LocalMachine.CreateSubKey(sqlServerKey + "110").Close();
        SetValue(sqlServerKey + "MSSQL11." + instance + @"\Setup", "SQLDataRoot", root);
        SetValue(sqlServerKey + "MSSQL11." + instance + @"\MSSQLServer", "BackupDirectory", backup);

        // The engine stand-in keeps the sa password on the first line of master.txt; an upgrade keeps it.
        var master = Path.Combine(data, "master.txt");
        if (!File.Exists(master))
            File.WriteAllText(master, saPassword + Environment.NewLine);

        using (var net = Process.Start(new ProcessStartInfo("net", "start MSSQL$" + instance) {UseShellExecute = false}))
        {
            net.WaitForExit();
            // 2: the service runs already.
            return net.ExitCode == 2 ? 0 : net.ExitCode;
        }
    }

    private static void SetValue(string subKey, string name, string value)
    {
        using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            key.SetValue(name, value);
    }
}
