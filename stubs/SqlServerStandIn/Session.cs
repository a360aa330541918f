// Stand-in for SQL Server, not the real server: one TDS connection. PRELOGIN, LOGIN7, SQL batches,
// RPC requests and transaction manager requests, each answered with one reply.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

sealed class Session(StandInServer server, TcpClient client)
{
    readonly Dictionary<int, (string Statement, string Declarations)> m_Prepared = new();
    Engine m_Engine;
    int m_PacketSize = 4096;
    long m_Transactions;
    int m_LastHandle;

    public void Run()
    {
        try
        {
            using var stream = client.GetStream();
            while (Read(stream) is var (type, reset, data))
            {
                // A reset request here only rolls back the open transaction, unlike SQL Server,
                // which also resets the rest of the session state, such as temporary tables and
                // SET options.
                if (reset) m_Engine?.Rollback();
                var w = new TdsWriter();
                int packetSize = m_PacketSize;
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(w, data); break;
                    case 0x01: Batch(w, data); break;
                    case 0x03: Rpc(w, data); break;
                    case 0x0E: Transaction(w, data); break;
                    default: w.Done(0xFD, 0x20, 0, 0); break;
                }
                w.Send(stream, packetSize);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // The client went away or the server stopped.
        }
        finally
        {
            m_Engine?.Dispose();
            client.Close();
        }
    }

    /// <summary>One request message, from its packets; null at the end of the stream.</summary>
    static (int Type, bool Reset, byte[] Data)? Read(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        int type = -1;
        bool reset = false;
        while (true)
        {
            if (!Fill(stream, header)) return null;
            if (type < 0) { type = header[0]; reset = (header[1] & 0x08) != 0; }
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!Fill(stream, body)) return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0) return (type, reset, data.ToArray());
        }
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    /// <summary>VERSION 9.0, ENCRYPTION 2 (not supported), MARS 0.</summary>
    static void PreLogin(TdsWriter w)
    {
        w.Bytes(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2, 0 });
    }

    void Login(TdsWriter w, byte[] data)
    {
        // Only the packet size and the database are read, and the user name and password are
        // ignored, so every login succeeds, unlike SQL Server, which authenticates the login.
        var r = new TdsReader(data, 8);
        int packetSize = r.Int();
        r.Position = 68;
        int offset = r.UShort(), length = r.UShort();
        r.Position = offset;
        string database = length > 0 ? r.Unicode(length) : "master";
        m_Engine = new Engine(server, database);
        w.EnvChange(1, database, "master");
        w.EnvChange(7, Column.Collation, Array.Empty<byte>());
        w.Sized(0xAD, a =>
        {
            a.Byte(1); a.Bytes(new byte[] { 0x74, 0, 0, 4 });
            a.BVarChar("SqlServerStandIn"); a.Bytes(new byte[] { 9, 0, 0, 1 });
        });
        // Any size above 512 is accepted with no upper bound, unlike SQL Server, which caps the
        // packet size at 32767.
        if (packetSize > 512)
        {
            w.EnvChange(4, packetSize.ToString(), m_PacketSize.ToString());
            m_PacketSize = packetSize;
        }
        w.Done(0xFD, 0, 0, 0);
    }

    static int SkipHeaders(TdsReader r)
    {
        r.Position = r.Int();
        return r.Position;
    }

    void Batch(TdsWriter w, byte[] data)
    {
        int start = SkipHeaders(new TdsReader(data));
        string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
        int status = 0;
        try
        {
            m_Engine.Run(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, false);
        }
        catch (StandInException ex)
        {
            w.Error(ex.Number, ex.Message);
            status = 2;
        }
        w.Done(0xFD, status, 0, 0);
    }

    void Rpc(TdsWriter w, byte[] data)
    {
        var r = new TdsReader(data);
        SkipHeaders(r);
        int nameLength = r.UShort();
        string name = nameLength == 0xFFFF ? null : r.Unicode(nameLength);
        int procId = name == null ? r.UShort() : 0;
        r.UShort();
        var parameters = new List<(string Name, bool Output, Column Type, object Value)>();
        while (r.More)
        {
            string parameterName = r.BVarChar();
            bool output = (r.Byte() & 1) != 0;
            var type = Column.ReadType(r);
            parameters.Add((parameterName, output, type, type.ReadValue(r)));
        }
        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int status = 0, first = 0, handle = 0;
        try
        {
            string statement = null, declarations = null;
            switch (procId)
            {
                case 10: // sp_executesql @stmt, @params, values
                    statement = (string)parameters[0].Value;
                    declarations = parameters.Count > 1 ? (string)parameters[1].Value : null;
                    first = 2;
                    break;
                case 13: // sp_prepexec @handle OUTPUT, @params, @stmt, values
                    handle = ++m_LastHandle;
                    m_Prepared[handle] = (statement = (string)parameters[2].Value, declarations = (string)parameters[1].Value);
                    first = 3;
                    break;
                case 12: // sp_execute @handle, values
                    (statement, declarations) = m_Prepared[Convert.ToInt32(parameters[0].Value)];
                    first = 1;
                    break;
                case 15: // sp_unprepare @handle
                    m_Prepared.Remove(Convert.ToInt32(parameters[0].Value));
                    first = parameters.Count;
                    break;
            }
            if (statement != null)
            {
                foreach (string declaration in Engine.Split(declarations ?? "", ','))
                    if (declaration.Trim().Length > 0)
                        Engine.Declare(vars, declaration.Trim().Split(' ')[0], null);
                foreach (var p in parameters.Skip(first))
                    vars[p.Name] = p.Value;
                m_Engine.Run(statement, vars, w, true);
            }
            else if (name != null)
            {
                var procedure = m_Engine.Procedure(name);
                var values = procedure.Parameters.Select(d => parameters.FirstOrDefault(p => p.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)).Value).ToList();
                vars = m_Engine.Call(procedure, values, w);
            }
            w.Byte(0x79); w.Int(0);
            if (procId == 13)
                w.ReturnValue(0, new Column { Name = parameters[0].Name, Kind = 'i', Size = 4 }, handle);
            for (int i = first; i < parameters.Count; i++)
                if (parameters[i].Output)
                {
                    parameters[i].Type.Name = parameters[i].Name;
                    w.ReturnValue(i, parameters[i].Type, vars.GetValueOrDefault(parameters[i].Name));
                }
        }
        catch (StandInException ex)
        {
            w.Error(ex.Number, ex.Message);
            status = 2;
        }
        w.Done(0xFE, status, 0, 0);
    }

    void Transaction(TdsWriter w, byte[] data)
    {
        var r = new TdsReader(data);
        SkipHeaders(r);
        byte[] descriptor = BitConverter.GetBytes(m_Transactions);
        switch (r.UShort())
        {
            case 5: // TM_BEGIN_XACT
                // The isolation level and transaction name that follow the request type are not
                // read and have no effect, unlike SQL Server, which applies them.
                m_Engine.Begin();
                w.EnvChange(8, BitConverter.GetBytes(++m_Transactions), Array.Empty<byte>());
                break;
            case 7: // TM_COMMIT_XACT
                m_Engine.Commit();
                w.EnvChange(9, Array.Empty<byte>(), descriptor);
                break;
            case 8: // TM_ROLLBACK_XACT
                m_Engine.Rollback();
                w.EnvChange(10, Array.Empty<byte>(), descriptor);
                break;
        }
        w.Done(0xFD, 0, 0, 0);
    }
}
