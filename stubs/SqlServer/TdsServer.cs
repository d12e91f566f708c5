// Stands in for SQL Server: a small TDS server for this project's SetDatabase. This file is the
// protocol side ([MS-TDS] 7.2-7.4; Mono's managed System.Data.SqlClient speaks 7.4): PRELOGIN
// without encryption, LOGIN7 (any user and password), SQL batches and RPC calls of stored
// procedures, answered with LOGINACK, ENVCHANGE, ERROR, RETURNSTATUS and DONE tokens; plus the
// public API that tests use in-process and the program's entry point.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn;

/// <summary>
/// <c>var s = TdsServer.Start(14330);</c> (0 = a free port), connect with <c>s.ConnectionString()</c>,
/// read <c>s.Rows("SNMPAlarmDB", "EWSAlarm")</c>, then <c>s.Stop()</c>. State is in memory only.
/// </summary>
public sealed class TdsServer : IDisposable
{
    readonly Engine engine = new Engine();
    readonly TcpListener listener;
    readonly List<TcpClient> clients = new List<TcpClient>();
    int spid = 51;

    public IPAddress Address { get; }
    public int Port { get; }

    /// <summary>Where each change (CREATE, DROP, and INSERT/UPDATE/DELETE with the row) is printed; Console.WriteLine by default, null for none.</summary>
    public Action<string> Log { get => engine.Log; set => engine.Log = value; }

    TdsServer(string address, int port)
    {
        Address = IPAddress.Parse(address);
        listener = new TcpListener(Address, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // restart on the same port
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public static TdsServer Start(int port = 0, string address = "127.0.0.1") => new TdsServer(address, port);

    public string ConnectionString(string catalog = "master") => $"Data Source={Address},{Port};Initial Catalog={catalog};User Id=sa;Password=x";

    /// <summary>A snapshot of a table's rows, keyed by column name in table order; values are int, string, DateTime or null.</summary>
    public IEnumerable<IDictionary<string, object>> Rows(string database, string table)
    {
        lock (engine)
            return engine.Dbs.TryGetValue(database, out var d) && d.Tables.TryGetValue(table, out var t)
                ? t.Rows.Select(r => (IDictionary<string, object>)t.Cols.ToDictionary(c => c.Name, c => r[c.Name], StringComparer.OrdinalIgnoreCase)).ToList()
                : throw new KeyNotFoundException($"No table {database}.dbo.{table}");
    }

    /// <summary>Whether a database exists (and, if named, a table or procedure in it).</summary>
    public bool Exists(string database, string tableOrProcedure = null)
    {
        lock (engine)
            return engine.Dbs.TryGetValue(database, out var d) && (tableOrProcedure == null || d.Tables.ContainsKey(tableOrProcedure) || d.Procs.ContainsKey(tableOrProcedure));
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
    }

    public void Dispose() => Stop();

    void Accept()
    {
        try
        {
            while (true)
            {
                var c = listener.AcceptTcpClient();
                lock (clients) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { } // stopped
    }

    void Serve(TcpClient client)
    {
        var st = client.GetStream();
        var s = new Session(); int id = Interlocked.Increment(ref spid);
        try
        {
            for (byte[] data; (data = Read(st, out int type, out int status)) != null;)
            {
                var w = s.Out = new TokenWriter();
                if ((status & 0x18) != 0 && s.LoginDb != null)
                {   // RESETCONNECTION: SqlClient reuses a pooled connection
                    s.Db = s.LoginDb; w.EnvBin(18, new byte[0]);
                }
                switch (type)
                {
                    case 0x12: Send(st, PreLoginReply, s.PacketSize, id); continue;
                    case 0x10:
                        bool ok = Login(data, s, w);
                        Send(st, w.ToArray(), 4096, id);
                        if (ok) continue; else return;
                    case 0x01: Batch(data, s, w); break;
                    case 0x03: Rpc(data, s, w); break;
                    case 0x06: w.Done(0xFD, 0x20, 0); break; // attention acknowledged
                    default: w.Error(new SqlServerError(4002, 16, 1, "The incoming tabular data stream (TDS) protocol stream is incorrect.")); w.Done(0xFD, 2, 0); break;
                }
                Send(st, w.ToArray(), s.PacketSize, id);
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        catch (Exception e) { Log?.Invoke("[SqlServerStandIn] connection dropped: " + e); }
        finally { client.Close(); lock (clients) clients.Remove(client); }
    }

    static byte[] Read(Stream st, out int type, out int status) // one message: packets up to the EOM one
    {
        var ms = new MemoryStream(); var h = new byte[8]; type = status = -1;
        do
        {
            if (!Fill(st, h)) return null;
            if (type < 0) { type = h[0]; status = h[1]; }
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(st, b)) return null;
            ms.Write(b, 0, b.Length);
        } while ((h[1] & 1) == 0);
        return ms.ToArray();
    }

    static bool Fill(Stream st, byte[] b)
    {
        for (int o = 0, n; o < b.Length; o += n) if ((n = st.Read(b, o, b.Length - o)) <= 0) return false;
        return true;
    }

    static void Send(Stream st, byte[] data, int size, int spid) // as packets of at most the negotiated size
    {
        int off = 0; byte no = 1;
        do
        {
            int n = Math.Min(size - 8, data.Length - off);
            var pk = new byte[n + 8];
            pk[0] = 4; pk[1] = (byte)(off + n >= data.Length ? 1 : 0); pk[2] = (byte)((n + 8) >> 8); pk[3] = (byte)(n + 8);
            pk[4] = (byte)(spid >> 8); pk[5] = (byte)spid; pk[6] = no++;
            Buffer.BlockCopy(data, off, pk, 8, n);
            st.Write(pk, 0, pk.Length);
            off += n;
        } while (off < data.Length);
    }

    // PRELOGIN reply: option table (token, offset, length) then VERSION 15.0.2000.0, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0, MARS = 0
    static readonly byte[] PreLoginReply = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };

    bool Login(byte[] d, Session s, TokenWriter w)
    {
        string Str(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        uint ver = BitConverter.ToUInt32(d, 4); int size = BitConverter.ToInt32(d, 8);
        string user = Str(40), db = Str(68) is var x && x != "" ? x : "master";
        Database found;
        lock (engine) engine.Dbs.TryGetValue(db, out found);
        if (found == null)
        {
            w.Error(new SqlServerError(4060, 11, 1, $"Cannot open database \"{db}\" requested by the login. The login failed."));
            w.Error(new SqlServerError(18456, 14, 1, $"Login failed for user '{user}'."));
            w.Done(0xFD, 2, 0);
            return false;
        }
        s.Db = s.LoginDb = found.Name;
        s.PacketSize = size >= 512 && size <= 32767 ? size : 4096;
        w.Env(1, found.Name, "master");
        w.EnvBin(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); // collation SQL_Latin1_General_CP1_CI_AS (code page 1252)
        w.LoginAck(ver == 0x72090002 || ver == 0x730A0003 || ver == 0x730B0003 ? ver : 0x74000004);
        w.Env(4, s.PacketSize.ToString(), "4096");
        w.Done(0xFD, 0, 0);
        return true;
    }

    static int Headers(byte[] d) // skips ALL_HEADERS (TDS 7.2+) by its total length
    {
        int n = d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;
        return n >= 4 && n <= d.Length && n < 1024 ? n : 0;
    }

    void Batch(byte[] d, Session s, TokenWriter w)
    {
        int off = Headers(d);
        try { lock (engine) engine.Batch(s, Encoding.Unicode.GetString(d, off, d.Length - off)); w.Done(0xFD, 0, 0); }
        catch (SqlServerError e) { w.Error(e); w.Done(0xFD, 2, 0); }
    }

    void Rpc(byte[] d, Session s, TokenWriter w) // name, option flags, then (B_VARCHAR name, status flags, TYPE_INFO, value) per parameter
    {
        int p = Headers(d);
        try
        {
            int len = BitConverter.ToUInt16(d, p); p += 2;
            if (len == 0xFFFF) throw new SqlServerError(2812, 16, 62, $"Could not find stored procedure '{BitConverter.ToUInt16(d, p)}'.");
            string name = Encoding.Unicode.GetString(d, p, len * 2); p += len * 2 + 2;
            var args = new List<(string, object, bool)>();
            while (p < d.Length && d[p] != 0xFF && d[p] != 0x80) // batch separators end the first call
            {
                int nl = d[p++]; string pn = Encoding.Unicode.GetString(d, p, nl * 2); p += nl * 2;
                byte flags = d[p++];
                args.Add((pn, Value(d, ref p, args.Count + 1), (flags & 2) != 0));
            }
            lock (engine) engine.Call(s, name, args);
            w.ReturnStatus(0); w.Done(0xFE, 0, 0);
        }
        catch (SqlServerError e) { w.Error(e); w.Done(0xFE, 2, 0); }
    }

    static readonly Encoding Ansi = Encoding.GetEncodings().Any(e => e.CodePage == 1252) ? Encoding.GetEncoding(1252) : Encoding.GetEncoding(28591);

    static object Value(byte[] d, ref int p, int ordinal) // INTN/BITN and (N)VARCHAR/(N)CHAR, PLP included
    {
        byte t = d[p++];
        if (t == 0x26 || t == 0x68)
        {
            p++; int n = d[p++]; long v = 0;
            for (int i = n - 1; i >= 0; i--) v = v << 8 | d[p + i];
            p += n;
            return n == 0 ? null : n == 8 ? v : n == 4 ? (int)v : n == 2 ? (int)(short)v : (object)(int)v;
        }
        if (t != 0xA7 && t != 0xAF && t != 0xE7 && t != 0xEF)
            throw new SqlServerError(8009, 16, 1, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {ordinal}: Data type 0x{t:X2} is unknown.");
        int max = BitConverter.ToUInt16(d, p); p += 2 + 5; // max length, collation
        var ms = new MemoryStream();
        if (max == 0xFFFF)
        {   // PLP: total length (all ones = NULL), chunks, a zero-length chunk
            bool isNull = BitConverter.ToUInt64(d, p) == ulong.MaxValue; p += 8;
            if (isNull) return null;
            for (int cl; (cl = BitConverter.ToInt32(d, p)) != 0; p += 4 + cl) ms.Write(d, p + 4, cl);
            p += 4;
        }
        else
        {
            int n = BitConverter.ToUInt16(d, p); p += 2;
            if (n == 0xFFFF) return null;
            ms.Write(d, p, n); p += n;
        }
        return (t >= 0xE7 ? Encoding.Unicode : Ansi).GetString(ms.ToArray());
    }
}

/// <summary>Builds a TDS token stream (little-endian unless noted).</summary>
sealed class TokenWriter
{
    readonly MemoryStream m = new MemoryStream();
    public byte[] ToArray() => m.ToArray();
    void B(long v) => m.WriteByte((byte)v);
    void U16(long v) { B(v); B(v >> 8); }
    void U32(long v) { U16(v); U16(v >> 16); }
    void Str(string s) { var b = Encoding.Unicode.GetBytes(s); m.Write(b, 0, b.Length); }
    void BVar(string s) { B(s.Length); Str(s); }

    public void Env(int type, string nv, string ov) { B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVar(nv); BVar(ov); }
    public void EnvBin(int type, byte[] nv) { B(0xE3); U16(3 + nv.Length); B(type); B(nv.Length); m.Write(nv, 0, nv.Length); B(0); }
    public void ReturnStatus(int v) { B(0x79); U32(v); }
    public void Done(int token, int status, long count) { B(token); U16(status); U16(0); U32(count); U32(count >> 32); }

    public void LoginAck(uint ver)
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4); B(1);
        B(ver >> 24); B(ver >> 16); B(ver >> 8); B(ver); // TDS version, big-endian here
        BVar(prog); B(15); B(0); B(0x07); B(0xD0);
    }

    public void Error(SqlServerError e)
    {
        const string server = "SqlServerStandIn";
        string msg = e.Message, proc = e.Proc ?? "";
        B(0xAA); U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 2 * proc.Length + 4);
        U32(e.Number); B(e.State); B(e.Class); U16(msg.Length); Str(msg); BVar(server); BVar(proc); U32(e.Line);
    }
}

public static class Program
{
    /// <summary>mono SqlServerStandIn.exe [address [port]] (default 127.0.0.1 14330); runs until killed.</summary>
    public static void Main(string[] args)
    {
        var s = TdsServer.Start(args.Length > 1 ? int.Parse(args[1]) : 14330, args.Length > 0 ? args[0] : "127.0.0.1");
        Console.WriteLine($"[SqlServerStandIn] listening on {s.Address}:{s.Port} ({s.ConnectionString()})");
        Thread.Sleep(Timeout.Infinite);
    }
}
