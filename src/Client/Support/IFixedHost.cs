using ObvaRio.Client.Platform;

namespace ObvaRio.Client.Support;

/// <summary>고정 등록한 PC의 이름과 분류.</summary>
internal record FixedRegistration(string Name, string Category);

/// <summary>설정 창이 고정 등록과 자동 실행을 다루는 곳. 프로그램의 FixedHost가 맡는다.</summary>
internal interface IFixedHost
{
    /// <summary>등록되어 있으면 그 이름과 분류, 아니면 null.</summary>
    FixedRegistration? Registration { get; }

    /// <summary>상담원과 연결 중인 세션이 있는지.</summary>
    bool IsConnected { get; }

    /// <summary>중계 서버에서 상담원의 호출을 기다리고 있는지.</summary>
    bool FixedOnline { get; }

    bool AutoStartEnabled { get; }
    AutoStartMode AutoStartMode { get; }
    bool RunningElevated { get; }

    /// <summary>자동 실행을 켜거나 끈다. 안 되면 그 이유.</summary>
    string? SetAutoStart(bool enabled);

    /// <summary>자동 실행을 관리자 권한으로 바꾼다. 안 되면 그 이유.</summary>
    string? UpgradeAutoStart();

    /// <summary>중계 서버를 거쳐 상담원에게 이 PC를 등록한다. 등록했지만 알릴 것이 있으면 그 글, 없으면 null.</summary>
    Task<string?> RegisterAsync(string host, int port, string securityCode, string accessKey, string name, string category,
        CancellationToken ct);

    /// <summary>등록을 지운다. 다 하지 못한 것이 있으면 그 글, 없으면 null.</summary>
    string? Unregister();
}
