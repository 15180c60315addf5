using System.Net;
using System.Net.Sockets;
using ObvaRio.Relay;

namespace ObvaRio.Tests.Relay;

/// <summary>A relay stand-in on an ephemeral 127.0.0.1 port with a fresh data folder.</summary>
internal sealed class RelayStandIn : IDisposable
{
    public const string Password = "test-password";
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("relay");

    public RelayStandIn(bool standby = false)
    {
        Data = new RelayData(_dir.FullName, Password);
        // Port 0 asks for an ephemeral port, so Port must be read back from the server rather than
        // assumed.
        Server = new RelayServer(Data, 0, standby);
    }

    public RelayData Data { get; }
    public RelayServer Server { get; }
    public int Port => Server.Port;
    public string Address => $"127.0.0.1:{Port}";
    public byte[] OperatorPublic => Data.OperatorKey.ExportSubjectPublicKeyInfo();

    /// <summary>A port that nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping frees the port again, so connects to it are refused unless another process
        // takes it first.
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Server.Dispose();
        // Only IOException is swallowed, so a file still held open does not fail teardown.
        try { _dir.Delete(true); } catch (IOException) { }
    }
}
