// Stand-in for the relay server (another program, not in this repo): the listener and the roles
// that this repo's code calls.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using ObvaRio.Shared;

namespace ObvaRio.Relay;

/// <summary>
/// 127.0.0.1의 한 포트에서 RelayRendezvous 헤더를 읽고 역할별로 답한다. 대기(standby)로 띄우면
/// 서버 목록 요청에 상태 9로 답한다.
/// </summary>
public sealed partial class RelayServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();

    public RelayData Data { get; }
    public bool Standby { get; }
    public int Port { get; }

    public RelayServer(RelayData data, int port, bool standby = false)
    {
        Data = data;
        Standby = standby;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using (tcp)
        {
            try
            {
                tcp.NoDelay = true;
                var net = tcp.GetStream();
                var (role, room) = await ReadHeaderAsync(net);
                switch (role)
                {
                    case RelayRendezvous.RoleLookup when room == RelayRendezvous.RoomLookup:
                    case RelayRendezvous.RoleAccount when room == RelayRendezvous.RoomAccount:
                    case RelayRendezvous.RoleManage when room == RelayRendezvous.RoomManage:
                        await AccountLegAsync(net, role);
                        break;
                    case RelayRendezvous.RoleServers when room == RelayRendezvous.RoomServers:
                        await ServersAsync(net);
                        break;
                    case RelayRendezvous.RoleHostAuth:
                        await HostAsync(net, room);
                        break;
                    case RelayRendezvous.RoleGuest:
                        await GuestAsync(net, room);
                        break;
                    case RelayRendezvous.RoleDevice or RelayRendezvous.RoleDeviceLeaveAuth:
                        await DeviceAsync(net, room, role);
                        break;
                    case RelayRendezvous.RoleCall:
                        await CallAsync(net, room);
                        break;
                    case RelayRendezvous.RoleUpdate:
                        await UpdateAsync(net, room);
                        break;
                    default:
                        await net.WriteAsync(new[] { RelayRendezvous.StatusBadRequest }, _cts.Token);
                        break;
                }
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException
                or AuthenticationException or AccountException or ProtocolException or ObjectDisposedException)
            {
                // A peer that leaves or breaks the protocol loses only its own connection.
            }
        }
    }

    private async Task<(byte Role, string Room)> ReadHeaderAsync(Stream net)
    {
        var head = new byte[7];
        await net.ReadExactlyAsync(head, _cts.Token);
        if (!head.AsSpan(0, 4).SequenceEqual(RelayRendezvous.Magic) || head[4] != RelayRendezvous.Version
            || head[6] is 0 or > RelayRendezvous.MaxRoomIdBytes)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusBadRequest }, _cts.Token);
            throw new ProtocolException("잘못된 헤더");
        }
        var room = new byte[head[6]];
        await net.ReadExactlyAsync(room, _cts.Token);
        return (head[5], Encoding.ASCII.GetString(room));
    }

    /// <summary>서버 목록: 상태 뒤에 4바이트 길이 + 운영사가 서명한 목록 봉투.</summary>
    private async Task ServersAsync(Stream net)
    {
        await net.WriteAsync(new[] { Standby ? RelayRendezvous.StatusStandby : RelayRendezvous.StatusOk }, _cts.Token);
        await AccountConnection.WriteAsync(net, Data.ServerList(Port).ToJson(), _cts.Token);
    }

    /// <summary>
    /// 업데이트: 방 번호가 제품 이름이다. 요청 9바이트(op, 오프셋) 뒤 상태 0, 있음 바이트, 그리고
    /// 매니페스트(u32 길이 + 본문, u16 길이 + 서명) 또는 파일(i64 전체 크기 + 오프셋부터의 바이트).
    /// </summary>
    private async Task UpdateAsync(Stream net, string product)
    {
        var request = new byte[9];
        await net.ReadExactlyAsync(request, _cts.Token);
        var offset = BitConverter.ToInt64(request, 1);
        var basePath = Path.Combine(Data.UpdatesDir, RelayRendezvous.NormalizeRoomId(product));
        await net.WriteAsync(new byte[] { RelayRendezvous.StatusOk }, _cts.Token);
        if (request[0] == UpdateDownloader.OpManifest)
        {
            if (!File.Exists(basePath + ".json") || !File.Exists(basePath + ".sig"))
            {
                await net.WriteAsync(new byte[] { 0 }, _cts.Token);
                return;
            }
            var manifest = await File.ReadAllBytesAsync(basePath + ".json", _cts.Token);
            var signature = await File.ReadAllBytesAsync(basePath + ".sig", _cts.Token);
            await net.WriteAsync((byte[])[1, .. BitConverter.GetBytes((uint)manifest.Length), .. manifest,
                .. BitConverter.GetBytes((ushort)signature.Length), .. signature], _cts.Token);
            return;
        }
        if (request[0] != UpdateDownloader.OpPackage || !File.Exists(basePath + ".zip"))
        {
            await net.WriteAsync(new byte[] { 0 }, _cts.Token);
            return;
        }
        await using var file = File.OpenRead(basePath + ".zip");
        await net.WriteAsync((byte[])[1, .. BitConverter.GetBytes(file.Length)], _cts.Token);
        if (offset is < 0 || offset > file.Length) return;
        file.Seek(offset, SeekOrigin.Begin);
        await file.CopyToAsync(net, _cts.Token);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
