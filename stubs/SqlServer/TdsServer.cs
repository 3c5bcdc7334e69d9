// Part of the SQL Server stand-in (see Program.cs): the TCP listener and one TDS session per
// connection. Not part of the product.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _stop = new();

    public SqliteEngine Engine { get; } = new();

    /// <summary>Listens on every address of the host; port 0 takes a free one. Returns the port.</summary>
    public int Start(string host, int port)
    {
        foreach (var address in Dns.GetHostAddresses(host))
        {
            var listener = new TcpListener(address, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                continue; // e.g. no IPv6 on this machine
            }
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listeners.Add(listener);
            _ = AcceptAsync(listener);
        }
        if (_listeners.Count == 0)
            throw new InvalidOperationException($"Cannot listen on {host}:{port}.");
        return port;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = new TdsSession(client, Engine).RunAsync(_stop.Token);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        foreach (var listener in _listeners)
            listener.Stop();
        Engine.Dispose();
    }
}

internal sealed class TdsSession(TcpClient client, SqliteEngine engine)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TransactionManager = 0x0E;
    private const ushort SpExecuteSql = 10;
    private const ushort BeginTransaction = 5, CommitTransaction = 7, RollbackTransaction = 8;
    private static long s_lastTransaction;

    private int _packetSize = 4096;
    private byte _packetId;
    private bool _inTransaction; // holds the engine's gate until commit or rollback
    private long _transaction;

    public async Task RunAsync(CancellationToken cancellation)
    {
        using var connection = client;
        client.NoDelay = true;
        var stream = client.GetStream();
        try
        {
            while (await ReadMessageAsync(stream, cancellation) is { } message)
            {
                var (type, payload) = message;
                var response = type switch
                {
                    PreLogin => PreLoginResponse(),
                    Login7 => LoginResponse(payload),
                    SqlBatch or Rpc => await ExecuteAsync(type, payload),
                    TransactionManager => await TransactionAsync(payload),
                    _ => Failure($"The stand-in does not serve TDS packets of type 0x{type:X2}.", TdsWriter.Done),
                };
                await SendAsync(stream, response, cancellation);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            if (_inTransaction)
            {
                try { engine.Execute("ROLLBACK", SqliteEngine.NoParameters); } catch (Exception) { }
                engine.Gate.Release();
            }
        }
    }

    private static byte[] PreLoginResponse()
    {
        // Options VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, MARS (off); offsets from 21.
        var w = new TdsWriter();
        w.Byte(0x00).Bytes([0, 21, 0, 6])
         .Byte(0x01).Bytes([0, 27, 0, 1])
         .Byte(0x02).Bytes([0, 28, 0, 1])
         .Byte(0x04).Bytes([0, 29, 0, 1])
         .Byte(0xFF)
         .Bytes([16, 0, 0, 0, 0, 0]).Byte(0x02).Byte(0).Byte(0);
        return w.ToArray();
    }

    /// <summary>Any login is accepted; the packet size and database asked for are granted.</summary>
    private byte[] LoginResponse(byte[] payload)
    {
        var login = new TdsReader(payload);
        login.Bytes(8);
        var packetSize = (int)login.UInt32();
        login.Bytes(68 - 12);
        var databaseOffset = login.UInt16();
        var databaseLength = login.UInt16();
        var database = databaseLength == 0
            ? "master"
            : System.Text.Encoding.Unicode.GetString(payload, databaseOffset, databaseLength * 2);

        var w = new TdsWriter();
        w.EnvChange(1, TdsWriter.BVarchar(database), TdsWriter.BVarchar("master"));
        w.EnvChange(7, TdsWriter.BVarbyte(TdsWriter.Collation), TdsWriter.BVarbyte([]));
        w.EnvChange(4, TdsWriter.BVarchar(packetSize.ToString()), TdsWriter.BVarchar(_packetSize.ToString()));
        var program = TdsWriter.BVarchar("SQL Server stand-in");
        w.Byte(0xAD).UInt16((ushort)(1 + 4 + program.Length + 4))
         .Byte(1)                      // interface: T-SQL
         .Bytes([0x74, 0x00, 0x00, 0x04]) // TDS 7.4
         .Bytes(program)
         .Bytes([16, 0, 0, 0]);
        w.DoneToken(TdsWriter.Done, 0, 0, 0);
        _packetSize = packetSize;
        return w.ToArray();
    }

    private async Task<byte[]> ExecuteAsync(byte type, byte[] payload)
    {
        var doneToken = type == Rpc ? TdsWriter.DoneProc : TdsWriter.Done;
        // Requests from every connection pass one at a time through the engine's gate. A
        // connection inside a transaction keeps the gate until commit or rollback, so other
        // connections wait. SQL Server runs them side by side under locks.
        if (!_inTransaction)
            await engine.Gate.WaitAsync();
        try
        {
            var request = new TdsReader(payload);
            request.SkipAllHeaders();
            var result = type == Rpc ? RunRpc(request) : engine.Execute(request.Rest(), SqliteEngine.NoParameters);
            var w = new TdsWriter();
            w.Results(result, type == Rpc);
            return w.ToArray();
        }
        catch (Exception e)
        {
            return Failure(e.Message, doneToken);
        }
        finally
        {
            if (!_inTransaction)
                engine.Gate.Release();
        }
    }

    /// <summary>sp_executesql (@stmt, @params, then the named values) or a procedure by name.</summary>
    private EngineResult RunRpc(TdsReader request)
    {
        var nameLength = request.UInt16();
        var procedureId = nameLength == 0xFFFF ? request.UInt16() : (ushort)0;
        var procedure = nameLength == 0xFFFF ? null : request.Ucs2(nameLength);
        request.UInt16(); // option flags

        var values = new List<(string Name, object? Value)>();
        while (!request.AtEnd)
        {
            var name = request.Ucs2(request.Byte());
            request.Byte(); // status flags
            values.Add((name, request.Value()));
        }

        if (procedure is not null)
            return engine.ExecuteProcedure(procedure, values.ToDictionary(v => v.Name, v => v.Value));
        // Only sp_executesql is served by id. SQL Server also serves sp_prepare, sp_execute and
        // the other numbered system procedures.
        if (procedureId != SpExecuteSql)
            throw new NotSupportedException($"The stand-in does not serve procedure id {procedureId}.");
        return engine.Execute((string)values[0].Value!, values.Skip(2).ToDictionary(v => v.Name, v => v.Value));
    }

    /// <summary>Begin, commit and rollback for SqlConnection.BeginTransaction.</summary>
    private async Task<byte[]> TransactionAsync(byte[] payload)
    {
        var request = new TdsReader(payload);
        request.SkipAllHeaders();
        var kind = request.UInt16();
        var w = new TdsWriter();
        try
        {
            switch (kind)
            {
                case BeginTransaction:
                    if (!_inTransaction)
                        await engine.Gate.WaitAsync();
                    _inTransaction = true;
                    engine.Execute("BEGIN", SqliteEngine.NoParameters);
                    _transaction = Interlocked.Increment(ref s_lastTransaction);
                    w.EnvChange(8, TdsWriter.BVarbyte(BitConverter.GetBytes(_transaction)), TdsWriter.BVarbyte([]));
                    break;
                case CommitTransaction:
                case RollbackTransaction:
                    try
                    {
                        engine.Execute(kind == CommitTransaction ? "COMMIT" : "ROLLBACK", SqliteEngine.NoParameters);
                    }
                    finally
                    {
                        if (_inTransaction)
                            engine.Gate.Release();
                        _inTransaction = false;
                    }
                    w.EnvChange(kind == CommitTransaction ? (byte)9 : (byte)10,
                        TdsWriter.BVarbyte([]), TdsWriter.BVarbyte(BitConverter.GetBytes(_transaction)));
                    break;
                default:
                    throw new NotSupportedException($"The stand-in does not serve transaction request {kind}.");
            }
        }
        catch (Exception e)
        {
            return Failure(e.Message, TdsWriter.Done);
        }
        w.DoneToken(TdsWriter.Done, 0, 0, 0);
        return w.ToArray();
    }

    private static byte[] Failure(string message, byte doneToken)
    {
        var w = new TdsWriter();
        w.Error(message, doneToken);
        return w.ToArray();
    }

    /// <summary>A message is one or more packets, the last with the end-of-message status bit.</summary>
    private static async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(Stream stream, CancellationToken cancellation)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            try
            {
                await stream.ReadExactlyAsync(header, cancellation);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            await stream.ReadExactlyAsync(body, cancellation);
            payload.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        return (header[0], payload.ToArray());
    }

    private async Task SendAsync(Stream stream, byte[] response, CancellationToken cancellation)
    {
        var packets = new MemoryStream();
        var offset = 0;
        do
        {
            var length = Math.Min(_packetSize - 8, response.Length - offset);
            var last = offset + length == response.Length;
            packets.Write([0x04, last ? (byte)0x01 : (byte)0x00, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, ++_packetId, 0]);
            packets.Write(response, offset, length);
            offset += length;
        }
        while (offset < response.Length);
        await stream.WriteAsync(packets.ToArray(), cancellation);
    }
}
