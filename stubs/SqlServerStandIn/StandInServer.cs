// Stand-in for SQL Server, not the real server: a TDS listener on 127.0.0.1 over a fresh, temporary
// SQLite database that is deleted at stop.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    static readonly Dictionary<string, int> TypeIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image"] = 34, ["text"] = 35, ["uniqueidentifier"] = 36, ["date"] = 40, ["time"] = 41, ["datetime2"] = 42,
        ["tinyint"] = 48, ["smallint"] = 52, ["int"] = 56, ["smalldatetime"] = 58, ["real"] = 59, ["money"] = 60,
        ["datetime"] = 61, ["float"] = 62, ["ntext"] = 99, ["bit"] = 104, ["decimal"] = 106, ["numeric"] = 108,
        ["smallmoney"] = 122, ["bigint"] = 127, ["varbinary"] = 165, ["varchar"] = 167, ["binary"] = 173,
        ["char"] = 175, ["nvarchar"] = 231, ["nchar"] = 239, ["xml"] = 241, ["cursor"] = 0
    };

    readonly TcpListener m_Listener;
    readonly string m_Folder;
    readonly ConcurrentDictionary<TcpClient, bool> m_Clients = new();
    readonly Dictionary<string, long> m_Counters = new(StringComparer.OrdinalIgnoreCase);
    int m_LastObjectId = 1000;

    internal readonly ConcurrentDictionary<string, Routine> Routines = new(StringComparer.OrdinalIgnoreCase);
    internal string DataPath => Path.Combine(m_Folder, "data.db");
    internal string SysPath => Path.Combine(m_Folder, "sys.db");

    /// <summary>The port it listens on, on 127.0.0.1.</summary>
    public int Port { get; }

    /// <summary>Starts on a fresh, empty database; port 0 takes a free port.</summary>
    public static StandInServer Start(int port = 0) => new StandInServer(port);

    StandInServer(int port)
    {
        m_Folder = Directory.CreateTempSubdirectory("sqlserver-standin-").FullName;
        using (var db = new SqliteConnection($"Data Source={DataPath};Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            // The catalog holds only OBJECTS, PARAMETERS and TYPES tables in an attached SQLite
            // file, unlike SQL Server, whose sys schema offers many more catalog views.
            command.CommandText = $"PRAGMA journal_mode=WAL; ATTACH DATABASE '{SysPath}' AS SYS; PRAGMA SYS.journal_mode=WAL;" +
                "CREATE TABLE SYS.OBJECTS (OBJECT_ID INT, NAME NVARCHAR(128), TYPE NVARCHAR(2));" +
                "CREATE TABLE SYS.PARAMETERS (OBJECT_ID INT, PARAMETER_ID INT, NAME NVARCHAR(128), SYSTEM_TYPE_ID INT, MAX_LENGTH SMALLINT, " +
                "SCALE TINYINT, PRECISION TINYINT, IS_CURSOR_REF BIT, IS_OUTPUT BIT);" +
                "CREATE TABLE SYS.TYPES (USER_TYPE_ID INT, NAME NVARCHAR(128));" +
                string.Concat(TypeIds.Select(t => $"INSERT INTO SYS.TYPES VALUES ({t.Value}, '{t.Key}');"));
            command.ExecuteNonQuery();
        }
        // It binds to the loopback address only, so no other machine can connect, unlike SQL
        // Server, which listens on its configured addresses.
        m_Listener = new TcpListener(IPAddress.Loopback, port);
        m_Listener.Start();
        Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                var client = m_Listener.AcceptTcpClient();
                m_Clients[client] = true;
                new Thread(() =>
                {
                    new Session(this, client).Run();
                    m_Clients.TryRemove(client, out _);
                }) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // Stopped.
        }
    }

    public void Dispose()
    {
        m_Listener.Stop();
        foreach (var client in m_Clients.Keys) client.Close();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(m_Folder, true); } catch (IOException) { }
    }

    /// <summary>GEN_ID: a named counter that starts at 0 and moves by step.</summary>
    internal long NextValue(string name, long step)
    {
        lock (m_Counters)
            return m_Counters[name] = m_Counters.GetValueOrDefault(name) + step;
    }

    /// <summary>Keeps a procedure, function or view and lists it with its parameters in SYS.</summary>
    internal void Register(SqliteConnection db, Routine routine)
    {
        if (routine.Type != "V")
            Routines[routine.Name] = routine;
        int id = Interlocked.Increment(ref m_LastObjectId);
        var rows = new List<string> { $"INSERT INTO SYS.OBJECTS VALUES ({id}, '{routine.Name}', '{routine.Type}')" };
        var parameters = routine.Parameters.Select((p, i) => (Id: i + 1, p.Name, p.Type, p.Output)).ToList();
        if (routine.Returns != null)
            parameters.Insert(0, (0, "", routine.Returns, true));
        foreach (var p in parameters)
        {
            var m = Regex.Match(p.Type, @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
            string type = m.Groups[1].Value.ToLowerInvariant(), size = m.Groups[2].Value;
            int length = size.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : size.Length > 0 ? int.Parse(size) : 1;
            int precision = type is "decimal" or "numeric" ? (size.Length > 0 ? length : 18) : 0;
            int maxLength = type switch
            {
                "nvarchar" or "nchar" => length < 0 ? -1 : 2 * length,
                "varchar" or "char" or "varbinary" or "binary" => length,
                "decimal" or "numeric" => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17,
                "bigint" or "datetime" or "float" or "money" => 8,
                "int" or "real" or "smalldatetime" or "smallmoney" => 4,
                "smallint" => 2,
                "tinyint" or "bit" => 1,
                "date" => 3,
                "uniqueidentifier" or "text" or "ntext" or "image" => 16,
                _ => 0
            };
            rows.Add($"INSERT INTO SYS.PARAMETERS VALUES ({id}, {p.Id}, '{p.Name}', {TypeIds.GetValueOrDefault(type)}, {maxLength}, " +
                     $"{(precision > 0 && m.Groups[3].Success ? m.Groups[3].Value : "0")}, {precision}, {(type == "cursor" ? 1 : 0)}, {(p.Output ? 1 : 0)})");
        }
        using var command = db.CreateCommand();
        command.CommandText = string.Join(";", rows);
        command.ExecuteNonQuery();
    }
}
