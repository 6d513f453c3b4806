// STAND-IN for SQL Server used to run SQLParity without a real server: the TCP listener of the TDS front end.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn.Tds;

/// <summary>Serves TDS 7.4 (no TLS) on 127.0.0.1, one thread per connection, answering from <see cref="IEngine"/>.</summary>
public sealed class TdsServer : IDisposable
{
    private readonly IEngine _engine;
    private readonly TcpListener _listener;
    private readonly HashSet<TcpClient> _clients = new();
    private int _lastSpid = 50;
    private volatile bool _stopped;

    /// <summary>Binds 127.0.0.1:<paramref name="port"/> at once (0 picks a free port, see <see cref="Port"/>).</summary>
    public TdsServer(IEngine engine, int port)
    {
        _engine = engine;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    public void Start() => new Thread(AcceptLoop) { IsBackground = true, Name = "TDS accept" }.Start();

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) when (_stopped) { return; }
            catch (SocketException) { continue; }
            lock (_clients)
            {
                if (_stopped) { client.Close(); return; }
                _clients.Add(client);
            }
            client.NoDelay = true;
            var connection = new TdsConnection(_engine, client.GetStream(), Interlocked.Increment(ref _lastSpid));
            new Thread(() => Serve(client, connection)) { IsBackground = true, Name = "TDS connection" }.Start();
        }
    }

    private void Serve(TcpClient client, TdsConnection connection)
    {
        try { connection.Run(); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { if (!_stopped) Console.Error.WriteLine($"TDS connection {connection.Spid} dropped: {e}"); }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Close();
        }
    }

    public void Dispose()
    {
        TcpClient[] open;
        lock (_clients)
        {
            if (_stopped) return;
            _stopped = true;
            open = _clients.ToArray();
        }
        _listener.Stop();
        foreach (var client in open) client.Close();
    }
}
