// Stand-in for the SQL Server 2012 engine and SQL Server Browser of one instance. The `net` stand-in runs it
// as `sqlservr.exe start MSSQL$<instance>`: it starts itself as the engine (`sqlservr.exe -s<instance>`) in the
// background and returns once that listens, or exits 2 when the engine runs already. The engine speaks TDS on
// 127.0.0.1 at a port of its choosing and answers the Browser's query on UDP 127.0.0.1:1434. In the instance's
// DATA folder it keeps master.txt (the sa password, then a "name<TAB>mdf file" line a database) and
// sqlservr.pid. It answers only what InstallDBHelper sends: a login as sa, the password change of
// SqlConnection.ChangePassword, the sys.databases query and sp_attach_db.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

internal static class SqlServr
{
    private const byte Done = 0xFD, DoneProc = 0xFE;
    private static readonly object MasterLock = new object();
    private static string _master;

    private static int Main(string[] args)
    {
        var start = args[0] == "start";
        var instance = start ? args[1].Substring(args[1].IndexOf('$') + 1) : args[0].Substring(2);
        string root;
        using (var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL11." + instance + @"\Setup"))
            root = key?.GetValue("SQLDataRoot") as string;
        if (root == null)
        {
            Console.WriteLine("The service name is invalid.");
            return 1;
        }
        _master = Path.Combine(root, "DATA", "master.txt");

        if (start)
        {
            if (IsRunning(instance))
            {
                Console.WriteLine("The requested service has already been started.");
                return 2;
            }
            // The engine gets pipes of its own, so that it holds none of its caller's open.
            var engine = Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "-s" + instance)
                {UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true});
            var started = engine.StandardOutput.ReadLine();
            Console.WriteLine(started ?? "The SQL Server (" + instance + ") service could not be started.");
            return started == null ? 1 : 0;
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        new Thread(() => Browse(browser, instance, port)) {IsBackground = true}.Start();
        File.WriteAllText(Path.Combine(root, "DATA", "sqlservr.pid"), Process.GetCurrentProcess().Id.ToString());
        Console.WriteLine("The SQL Server ({0}) service was started successfully.", instance);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) {IsBackground = true}.Start();
        }
    }

    // Running: the instance answers SQL Server Browser's query.
    private static bool IsRunning(string instance)
    {
        using (var browser = new UdpClient())
        {
            browser.Client.ReceiveTimeout = 2000;
            browser.Connect(IPAddress.Loopback, 1434);
            var request = new byte[] {4}.Concat(Encoding.ASCII.GetBytes(instance)).ToArray();
            browser.Send(request, request.Length);
            try
            {
                var engine = new IPEndPoint(IPAddress.Any, 0);
                return browser.Receive(ref engine)[0] == 5;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    // SQL Server Browser: 0x04 and the instance name in, 0x05, a 2-byte length and the instance's port out.
    private static void Browse(UdpClient browser, string instance, int port)
    {
        while (true)
        {
            var client = new IPEndPoint(IPAddress.Any, 0);
            var request = browser.Receive(ref client);
            if (request[0] != 4 || !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0')
                    .Equals(instance, StringComparison.OrdinalIgnoreCase))
                continue;
            var text = Encoding.ASCII.GetBytes(string.Format(
                "ServerName;{0};InstanceName;{1};IsClustered;No;Version;11.0.2100.60;tcp;{2};;",
                Environment.MachineName, instance, port));
            var reply = new byte[] {5, (byte) text.Length, (byte) (text.Length >> 8)}.Concat(text).ToArray();
            browser.Send(reply, reply.Length, client);
        }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                byte type;
                byte[] request;
                while ((request = Receive(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12) // PRELOGIN: VERSION 11.0.2100, ENCRYPTION not supported
                        reply.Write(new byte[] {0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 8, 0x34, 0, 0, 2});
                    else if (type == 0x10)
                        Login(request, reply);
                    else if (type == 0x03)
                        Rpc(request, reply);
                    else
                        Error(reply, 40000, "The SQL Server stand-in does not answer this request.", Done);
                    var body = ((MemoryStream) reply.BaseStream).ToArray();
                    var length = body.Length + 8;
                    stream.Write(new byte[] {4, 1, (byte) (length >> 8), (byte) length, 0, 0, 1, 0}, 0, 8);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
        }
    }

    // One TDS message: the bodies of its packets up to the one marked last; null when the client has closed.
    private static byte[] Receive(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(stream, header))
                return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            ReadFully(stream, body);
            message.Write(body, 0, body.Length);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    private static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, count; read < buffer.Length; read += count)
            if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    // LOGIN7: user name and password by offset and length at 40 and 44, the new password of a change at 86.
    private static void Login(byte[] request, BinaryWriter reply)
    {
        var user = LoginText(request, 40, false);
        lock (MasterLock)
        {
            var master = File.ReadAllLines(_master);
            if (!user.Equals("sa", StringComparison.OrdinalIgnoreCase) || LoginText(request, 44, true) != master[0])
            {
                Error(reply, 18456, "Login failed for user '" + user + "'.", Done);
                return;
            }
            var newPassword = LoginText(request, 86, true);
            if (newPassword.Length > 0)
            {
                master[0] = newPassword;
                File.WriteAllLines(_master, master);
            }
        }
        Token(reply, 0xE3, t => EnvChange(t, 1, "master"));
        Token(reply, 0xE3, t => t.Write(new byte[] {7, 5, 9, 4, 0xD0, 0, 0x34, 0})); // collation
        Token(reply, 0xE3, t => EnvChange(t, 4, "4096")); // packet size
        Token(reply, 0xAD, t => // LOGINACK, TDS 7.4
        {
            t.Write(new byte[] {1, 0x74, 0, 0, 4});
            VarChar(t, "SQL Server stand-in", false);
            t.Write(new byte[] {11, 0, 8, 0x34});
        });
        WriteDone(reply, Done, 0);
    }

    private static string LoginText(byte[] request, int at, bool password)
    {
        var bytes = request.Skip(BitConverter.ToUInt16(request, at)).Take(BitConverter.ToUInt16(request, at + 2) * 2);
        if (password)
            bytes = bytes.Select(b => (byte) (b ^ 0xA5)).Select(b => (byte) (b << 4 | b >> 4));
        return Encoding.Unicode.GetString(bytes.ToArray());
    }

    // RPC: ALL_HEADERS, the procedure by name or by id (10 is sp_executesql), then its NVARCHAR parameters.
    private static void Rpc(byte[] request, BinaryWriter reply)
    {
        var at = BitConverter.ToInt32(request, 0);
        var nameLength = BitConverter.ToUInt16(request, at);
        var procedure = nameLength == 0xFFFF
            ? (BitConverter.ToUInt16(request, at + 2) == 10 ? "sp_executesql" : "")
            : Encoding.Unicode.GetString(request, at + 2, nameLength * 2);
        at += 4 + (nameLength == 0xFFFF ? 2 : nameLength * 2);
        var values = new List<string>();
        while (at < request.Length)
        {
            at += 1 + request[at] * 2 + 1; // name, status flags
            if (request[at] != 0xE7)
                break;
            var length = BitConverter.ToUInt16(request, at + 8);
            values.Add(Encoding.Unicode.GetString(request, at + 10, length));
            at += 10 + length;
        }

        lock (MasterLock)
        {
            var databases = File.ReadAllLines(_master).Skip(1).Select(line => line.Split('\t')[0]).ToList();
            if (procedure == "sp_executesql" && values[0].Contains("sys.databases"))
            {
                // One INT column: how many databases have the name in the last parameter.
                reply.Write(new byte[] {0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x38, 0, 0xD1});
                reply.Write(databases.Count(d => d.Equals(values.Last(), StringComparison.OrdinalIgnoreCase)));
                WriteDone(reply, DoneProc, 0x10);
            }
            else if (procedure.Equals("sp_attach_db", StringComparison.OrdinalIgnoreCase) && values.Count == 2)
            {
                if (databases.Contains(values[0], StringComparer.OrdinalIgnoreCase))
                    Error(reply, 1801, "Database '" + values[0] + "' already exists.", DoneProc);
                else if (!File.Exists(values[1]))
                    Error(reply, 5120, "Unable to open the physical file \"" + values[1] + "\".", DoneProc);
                else
                {
                    File.AppendAllText(_master, values[0] + "\t" + values[1] + Environment.NewLine);
                    WriteDone(reply, DoneProc, 0);
                }
            }
            else
                Error(reply, 2812, "The SQL Server stand-in does not answer this procedure.", DoneProc);
        }
    }

    private static void Error(BinaryWriter reply, int number, string message, byte doneToken)
    {
        Token(reply, 0xAA, t =>
        {
            t.Write(number);
            t.Write(new byte[] {1, 16});
            VarChar(t, message, true);
            VarChar(t, "", false);
            VarChar(t, "", false);
            t.Write(0);
        });
        WriteDone(reply, doneToken, 2);
    }

    private static void WriteDone(BinaryWriter reply, byte token, ushort status)
    {
        reply.Write(token);
        reply.Write(status);
        reply.Write((ushort) 0);
        reply.Write(status == 0x10 ? 1L : 0L);
    }

    private static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> write)
    {
        var body = new MemoryStream();
        write(new BinaryWriter(body));
        reply.Write(token);
        reply.Write((ushort) body.Length);
        body.WriteTo(reply.BaseStream);
    }

    private static void EnvChange(BinaryWriter token, byte type, string value)
    {
        token.Write(type);
        VarChar(token, value, false);
        VarChar(token, value, false);
    }

    private static void VarChar(BinaryWriter token, string value, bool longLength)
    {
        if (longLength)
            token.Write((ushort) value.Length);
        else
            token.Write((byte) value.Length);
        token.Write(Encoding.Unicode.GetBytes(value));
    }
}
