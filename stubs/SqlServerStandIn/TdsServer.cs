// Stand-in for Microsoft SQL Server (not the real server): speaks just enough of the TDS protocol for
// Microsoft.Data.SqlClient (Encrypt=False, no TLS) and hands every statement to SqlEngine (SQLite).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsServer(SqlEngine engine)
{
    const int PacketSize = 8000;
    static readonly Encoding U = Encoding.Unicode;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly DateTime Epoch1900 = new(1900, 1, 1);
    static int _spid = 50;
    static long _txId;
    readonly SqlEngine _engine = engine;
    TcpListener? _listener;
    readonly ConcurrentDictionary<TcpClient, byte> _clients = new();

    /// <summary>Binds 127.0.0.1:port (0 = any free port), accepts clients in the background, returns the bound port.</summary>
    public int Start(int port)
    {
        // Listens on loopback only, so other machines cannot connect, unlike SQL Server, which
        // accepts remote TCP clients when that is enabled.
        var l = _listener = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                _clients[c] = 0;
                _ = new Conn(this, c).Run();
            }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>Stops listening and drops all client connections.</summary>
    public void Stop() { _listener?.Stop(); foreach (var c in _clients.Keys) c.Dispose(); }

    /// <summary>One client connection. Requests are handled one at a time; while one runs, the next packet is
    /// already being read so that an attention (client timeout/cancel) is acknowledged at once.</summary>
    sealed class Conn(TdsServer server, TcpClient client)
    {
        readonly NetworkStream _s = client.GetStream();
        readonly ushort _spid = (ushort)Interlocked.Increment(ref TdsServer._spid);
        Session? _session;
        long _tx;
        byte _packetId;
        bool _close;

        public async Task Run()
        {
            Task work = Task.CompletedTask;
            try
            {
                var pending = Read();
                while (!_close && await pending is { } m)
                {
                    pending = Read();
                    var job = Task.Run(() => Handle(m));
                    work = job;
                    if (await Task.WhenAny(job, pending) == pending && pending.IsCompletedSuccessfully && pending.Result is { Type: 0x06 })
                    {
                        await Send(Tokens(w => Done(w, 0xFD, 0x20, 0, 0))); // ATTN ack; the late reply is dropped
                        await job;
                        pending = Read();
                    }
                    else await Send(await job);
                }
            }
            catch (Exception) { } // client gone or unreadable request: drop the connection
            finally
            {
                try { await work; } catch (Exception) { } // never dispose the session under a running statement
                _session?.Dispose(); server._clients.TryRemove(client, out _); client.Dispose();
            }
        }

        Reply Handle((byte Type, byte Status, byte[] Data) m)
        {
            if ((m.Status & 0x08) != 0 && _session is { InTransaction: true }) { _session.Rollback(); _tx = 0; } // reset connection
            switch (m.Type)
            {
                // PreLogin always reports encryption as not supported, so a client that requires
                // encryption cannot connect, unlike SQL Server, which offers TLS.
                case 0x12: return PreLogin();
                case 0x10: return Login(m.Data);
                case 0x01: return Execute(m.Data, false);
                case 0x03: return Execute(m.Data, true);
                case 0x0E: return Transaction(m.Data);
                case 0x06: return Tokens(w => Done(w, 0xFD, 0x20, 0, 0));
                // Any other message type, bulk-load data among them, closes the connection without
                // an error token, where SQL Server would handle it.
                default: _close = true; return new Reply();
            }
        }

        /// <summary>Reads one message (packets up to the one with status bit 0x01); null when the client is gone.</summary>
        async Task<(byte Type, byte Status, byte[] Data)?> Read()
        {
            var ms = new MemoryStream();
            byte[] hdr = new byte[8], first = new byte[2];
            for (int i = 0; i == 0 || (hdr[1] & 0x01) == 0; i++)
            {
                if (await _s.ReadAtLeastAsync(hdr, 8, false) < 8) return null;
                if (i == 0) hdr.AsSpan(0, 2).CopyTo(first);
                var body = new byte[Math.Max(0, (hdr[2] << 8 | hdr[3]) - 8)];
                await _s.ReadExactlyAsync(body);
                ms.Write(body);
            }
            return (first[0], first[1], ms.ToArray());
        }

        /// <summary>Sends a reply as type 0x04 packets of at most PacketSize (also cut at r.Cuts); the last has status 0x01.</summary>
        async Task Send(Reply r)
        {
            r.Flush();
            var p = ((MemoryStream)r.BaseStream).ToArray();
            var o = new MemoryStream();
            for (int off = 0, ci = 0, n; off < p.Length; off += n)
            {
                while (ci < r.Cuts.Count && r.Cuts[ci] <= off) ci++;
                n = Math.Min(p.Length, Math.Min(off + PacketSize - 8, ci < r.Cuts.Count ? r.Cuts[ci] : int.MaxValue)) - off;
                byte[] h = [0x04, (byte)(off + n >= p.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(_spid >> 8), (byte)_spid, ++_packetId, 0];
                o.Write(h);
                o.Write(p, off, n);
            }
            await _s.WriteAsync(o.ToArray());
        }

        // PRELOGIN options: VERSION(6) ENCRYPTION(1)=NOT_SUP INSTOPT(1) THREADID(0) MARS(1), 0xFF, then the data.
        static Reply PreLogin() => Tokens(w => w.Write([0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                                        16, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0]));

        Reply Login(byte[] d)
        {
            // Only the database name is read from LOGIN7; the user name and password are never
            // checked, unlike SQL Server, which rejects a wrong login.
            int off = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(68)), n = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(70));
            var db = n > 0 && off + n * 2 <= d.Length ? U.GetString(d, off, n * 2) : "master";
            try { _session = server._engine.OpenSession(db); }
            catch (Exception ex) { _close = true; return Fail(ex, 0xFD); }
            return Tokens(w =>
            {
                Env(w, 1, BVar(db), BVar("master"));
                Env(w, 7, [5, .. Collation], [0]);
                const string prog = "Microsoft SQL Server"; // LOGINACK: interface 1, TDS 7.4, program, version 16.0.2000
                w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4)); w.Write((byte)1);
                w.Write([0x74, 0, 0, 4]); w.Write(BVar(prog)); w.Write([16, 0, 0x07, 0xD0]);
                // The packet size is always announced as 8000, whatever the client asked for,
                // where SQL Server grants the requested size within its limits.
                Env(w, 4, BVar(PacketSize.ToString(Inv)), BVar("4096"));
                Done(w, 0xFD, 0, 0, 0);
            });
        }

        /// <summary>SQL batch (rpc=false) or RPC sp_executesql (rpc=true).</summary>
        Reply Execute(byte[] d, bool rpc)
        {
            try
            {
                var session = _session ?? throw new StandInSqlException("Not logged in.");
                int h = SkipHeaders(d);
                var (sql, ps) = rpc ? ParseRpc(d, h) : (U.GetString(d, h, d.Length - h), new Dictionary<string, object?>());
                var results = session.Execute(sql, ps);
                return Tokens(w =>
                {
                    for (int i = 0; i < results.Count; i++)
                        WriteResult(w, results[i], rpc ? (byte)0xFF : (byte)0xFD, rpc || i < results.Count - 1);
                    if (rpc) { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, 0, 0, 0); } // RETURNSTATUS 0, DONEPROC
                    else if (results.Count == 0) Done(w, 0xFD, 0, 0, 0);
                });
            }
            catch (Exception ex) { return Fail(ex, rpc ? (byte)0xFE : (byte)0xFD); }
        }

        /// <summary>Transaction manager request: 5 = begin, 7 = commit, 8 = rollback.</summary>
        Reply Transaction(byte[] d)
        {
            try
            {
                var session = _session ?? throw new StandInSqlException("Not logged in.");
                int h = SkipHeaders(d), req = d[h] | d[h + 1] << 8;
                return Tokens(w =>
                {
                    if (req == 5)
                    {
                        session.Begin();
                        _tx = Interlocked.Increment(ref _txId);
                        Env(w, 8, [8, .. BitConverter.GetBytes(_tx)], [0]);
                    }
                    else if (req is 7 or 8)
                    {
                        if (req == 7) session.Commit(); else session.Rollback();
                        Env(w, (byte)(req == 7 ? 9 : 10), [0], [8, .. BitConverter.GetBytes(_tx)]);
                        _tx = 0;
                    }
                    else throw new StandInSqlException($"Unsupported transaction request {req}.");
                    Done(w, 0xFD, 0, 0, 0);
                });
            }
            catch (Exception ex) { return Fail(ex, 0xFD); }
        }
    }

    // ---------- request parsing ----------

    /// <summary>Length of the ALL_HEADERS block at the start of a batch/RPC/TM request (0 when absent).</summary>
    static int SkipHeaders(byte[] d)
    {
        if (d.Length < 4) return 0;
        uint t = BinaryPrimitives.ReadUInt32LittleEndian(d);
        return t >= 4 && t <= d.Length ? (int)t : 0;
    }

    static (string Sql, Dictionary<string, object?> Params) ParseRpc(byte[] d, int start)
    {
        var r = new BinaryReader(new MemoryStream(d, start, d.Length - start));
        int nameLen = r.ReadUInt16();
        // Only sp_executesql is accepted as an RPC, unlike SQL Server, which runs any stored
        // procedure this way.
        if (nameLen == 0xFFFF)
        {
            int id = r.ReadUInt16();
            if (id != 10) throw new StandInSqlException($"Only sp_executesql is supported (procedure id {id}).");
        }
        else
        {
            var name = U.GetString(r.ReadBytes(nameLen * 2));
            if (!name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new StandInSqlException($"Only sp_executesql is supported (procedure {name}).");
        }
        r.ReadUInt16(); // option flags
        string? sql = null;
        var ps = new Dictionary<string, object?>();
        for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
        {
            var name = U.GetString(r.ReadBytes(r.ReadByte() * 2));
            // Because this byte is ignored, output parameters are treated as input and no values
            // are sent back, unlike SQL Server.
            r.ReadByte(); // status flags
            var v = Value(r);
            if (i == 0) sql = v as string;
            else if (i > 1) ps[name] = v; // i == 1 is @params, the declaration list
        }
        return (sql ?? throw new StandInSqlException("sp_executesql without @stmt."), ps);
    }

    /// <summary>Reads a TYPE_INFO and the value that follows it, converted to a plain .NET value.</summary>
    static object? Value(BinaryReader r)
    {
        byte t = r.ReadByte();
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24: // INTN BITN FLTN DATETIMN GUID
            {
                r.ReadByte();
                int n = r.ReadByte();
                if (n == 0) return null;
                var b = r.ReadBytes(n);
                return (t, n) switch
                {
                    (0x26, 1) => (int)b[0],
                    (0x26, 2) => (int)BitConverter.ToInt16(b),
                    (0x26, 4) => BitConverter.ToInt32(b),
                    (0x26, _) => BitConverter.ToInt64(b),
                    (0x68, _) => b[0] != 0,
                    (0x6D, 4) => (double)BitConverter.ToSingle(b),
                    (0x6D, _) => BitConverter.ToDouble(b),
                    (0x6F, _) => Epoch1900.AddDays(BitConverter.ToInt32(b)).AddMilliseconds((long)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5)),
                    _ => new Guid(b).ToString().ToUpperInvariant(),
                };
            }
            case 0x6A or 0x6C: // DECIMALN NUMERICN
            {
                r.ReadByte(); r.ReadByte();
                int scale = r.ReadByte(), n = r.ReadByte();
                if (n == 0) return null;
                bool positive = r.ReadByte() == 1;
                var mag = new byte[16];
                r.ReadBytes(n - 1).CopyTo(mag, 0);
                // Decimal parameters are limited to 96 bits and scale 28, below SQL Server's 38
                // digits.
                if (BitConverter.ToUInt32(mag, 12) != 0 || scale > 28) throw new StandInSqlException("Decimal parameter out of range.");
                return new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positive, (byte)scale);
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            {
                int max = r.ReadUInt16();
                if (t is not (0xA5 or 0xAD)) r.ReadBytes(5); // collation
                byte[]? b;
                if (max == 0xFFFF && r.ReadUInt64() == ulong.MaxValue) b = null; // PLP: total length, chunks, 0 terminator
                else if (max == 0xFFFF) { var ms = new MemoryStream(); for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)n)); b = ms.ToArray(); }
                else { int n = r.ReadUInt16(); b = n == 0xFFFF ? null : r.ReadBytes(n); }
                if (b == null) return null;
                // VARCHAR and CHAR bytes are read as Latin-1 whatever the parameter's collation,
                // where SQL Server uses the collation's code page.
                return t switch { 0xE7 or 0xEF => U.GetString(b), 0xA7 or 0xAF => Encoding.Latin1.GetString(b), _ => b };
            }
            default: throw new StandInSqlException($"Unsupported parameter type 0x{t:X2}.");
        }
    }

    // ---------- reply encoding ----------

    /// <summary>A reply being built: token bytes plus forced packet cuts (see WriteValue).</summary>
    sealed class Reply() : BinaryWriter(new MemoryStream(), Encoding.Unicode)
    {
        public readonly List<int> Cuts = [];
        public int Pos => (int)BaseStream.Position;
        /// <summary>Bytes left in the current packet at the write position (packets run PacketSize-8 bytes from the last cut).</summary>
        public int Room => PacketSize - 8 - (Pos - (Cuts.Count > 0 ? Cuts[^1] : 0)) % (PacketSize - 8);
    }

    static Reply Tokens(Action<Reply> write) { var r = new Reply(); write(r); return r; }

    static byte[] BVar(string s) => [(byte)s.Length, .. U.GetBytes(s)];

    static void Env(Reply w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length)); w.Write(type); w.Write(newValue); w.Write(oldValue);
    }

    static void Done(Reply w, byte token, int status, int curCmd, long count)
    {
        w.Write(token); w.Write((ushort)status); w.Write((ushort)curCmd); w.Write(count);
    }

    /// <summary>ERROR token (number 50000, state 1, class 16) and a final DONE/DONEPROC with the ERROR bit.</summary>
    static Reply Fail(Exception ex, byte doneToken) => Tokens(w =>
    {
        const string srv = "SqlServerStandIn";
        var msg = ex.Message.Length > 4000 ? ex.Message[..4000] : ex.Message;
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4));
        // The same number, 50000, is sent for every failure. Code that checks SqlException.Number
        // therefore cannot tell errors apart, as it could with SQL Server's real error numbers.
        w.Write(50000); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)msg.Length); w.Write(U.GetBytes(msg));
        w.Write(BVar(srv)); w.Write((byte)0); w.Write(1); // server, proc name, line
        Done(w, doneToken, 0x02, 0, 0);
    });

    /// <summary>COLMETADATA + ROWs + DONE for a result set, or a DONE with the row count for other statements.</summary>
    static void WriteResult(Reply w, StatementResult r, byte doneToken, bool more)
    {
        int st = more ? 0x01 : 0;
        if (r.Result is { Columns.Count: > 0 } rs)
        {
            w.Write((byte)0x81); w.Write((ushort)rs.Columns.Count);
            foreach (var c in rs.Columns)
            {
                // Every column is flagged nullable, NOT NULL columns included, unlike SQL Server.
                w.Write(0); w.Write((ushort)1); // user type, flags: nullable
                // Text columns are always described as nvarchar(max), blobs as varbinary(max) and
                // decimals as precision 38, whatever their declared size. SQL Server instead
                // reports each column's declared type.
                byte[] typeInfo = c.Kind switch
                {
                    "int" => [0x26, 4],
                    "bigint" => [0x26, 8],
                    "float" => [0x6D, 8],
                    "decimal" => [0x6A, 17, 38, (byte)Math.Clamp(c.Scale, 0, 28)],
                    "datetime" => [0x6F, 8],
                    "bit" => [0x68, 1],
                    "blob" => [0xA5, 0xFF, 0xFF],
                    _ => [0xE7, 0xFF, 0xFF, .. Collation],
                };
                w.Write(typeInfo); w.Write(BVar(c.Name.Length > 128 ? c.Name[..128] : c.Name));
            }
            foreach (var row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < rs.Columns.Count; i++) WriteValue(w, rs.Columns[i], i < row.Length ? row[i] : null);
            }
            Done(w, doneToken, st | 0x10, 0xC1, rs.Rows.Count);
        }
        else if (r.RowsAffected >= 0) Done(w, doneToken, st | 0x10, 0xC3, r.RowsAffected);
        else Done(w, doneToken, st, 0, 0);
    }

    static void WriteValue(Reply w, ColumnInfo c, object? v)
    {
        if (v is DBNull) v = null;
        if (c.Kind is not ("int" or "bigint" or "float" or "decimal" or "datetime" or "bit"))
        {
            if (v == null) { w.Write(ulong.MaxValue); return; }
            var b = c.Kind == "blob"
                ? v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv) ?? "")
                : U.GetBytes(v switch
                {
                    string s => s,
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
                    bool x => x ? "1" : "0",
                    byte[] x => Convert.ToHexString(x),
                    _ => Convert.ToString(v, Inv) ?? "",
                });
            // PLP: total length, chunks, 0 terminator. SqlClient 6.1 copies nvarchar(max) chunk data without checking where
            // the packet ends (taking the next packet header as text), so no chunk crosses a packet end or starts a packet.
            w.Write((ulong)b.Length);
            for (int off = 0, n; off < b.Length; off += n)
            {
                if (w.Room == 4) w.Cuts.Add(w.Pos);
                int room = w.Room; // the chunk header may also straddle two packets
                n = Math.Min(b.Length - off, room > 4 ? room - 4 : room + PacketSize - 12);
                w.Write(n); w.Write(b, off, n);
            }
            w.Write(0);
            return;
        }
        if (v == null) { w.Write((byte)0); return; }
        var str = v as string;
        switch (c.Kind)
        {
            case "int": w.Write((byte)4); w.Write(Convert.ToInt32(str?.Trim() ?? v, Inv)); break;
            case "bigint": w.Write((byte)8); w.Write(Convert.ToInt64(str?.Trim() ?? v, Inv)); break;
            case "float": w.Write((byte)8); w.Write(str != null ? double.Parse(str, NumberStyles.Float, Inv) : Convert.ToDouble(v, Inv)); break;
            case "bit":
                w.Write((byte)1);
                w.Write((byte)((str != null ? str.Trim() is "1" || str.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(v, Inv)) ? 1 : 0));
                break;
            case "datetime":
            {
                var dt = str != null ? DateTime.Parse(str, Inv) : Convert.ToDateTime(v, Inv);
                int days = (dt.Date - Epoch1900).Days;
                int ticks = (int)(dt.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                if (ticks >= 300 * 86400) { ticks = 0; days++; }
                w.Write((byte)8); w.Write(days); w.Write(ticks);
                break;
            }
            default: // decimal
            {
                int scale = Math.Clamp(c.Scale, 0, 28);
                var d = Math.Round(str != null ? decimal.Parse(str, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv), scale, MidpointRounding.AwayFromZero);
                var bits = decimal.GetBits(d);
                var mag = ((BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0])
                          * BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
                var m = mag.ToByteArray(isUnsigned: true);
                if (m.Length > 16) throw new StandInSqlException("Decimal value out of range.");
                w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(m); w.Write(new byte[16 - m.Length]);
                break;
            }
        }
    }
}
