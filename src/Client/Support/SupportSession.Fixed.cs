using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

/// <summary>고정 등록: 접속 키로 연결한 세션에서 이 PC를 등록하고, 상담원의 등록 해제를 알린다.</summary>
internal sealed partial class SupportSession
{
    private TaskCompletionSource<DeviceRegisteredMessage>? _registered;

    /// <summary>상담원이 이 고정 PC의 등록을 지웠다(DeviceRemove).</summary>
    public event Action<SupportSession>? DeviceRemoved;

    /// <summary>DeviceRegister를 보내고 상담원의 DeviceRegistered(등록 번호와 회사의 티켓)를 기다린다.</summary>
    public async Task<DeviceRegisteredMessage> RegisterDeviceAsync(string name, byte[] publicKey, CancellationToken ct)
    {
        var registered = _registered = new TaskCompletionSource<DeviceRegisteredMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendAsync(MessageType.DeviceRegister, new DeviceRegisterMessage(name, publicKey).Encode());
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Protocol.HandshakeTimeout);
        return await registered.Task.WaitAsync(deadline.Token);
    }
}
