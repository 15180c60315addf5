namespace ObvaRio.Shared;

/// <summary>메시지 종류. 한 바이트로 보내며, 값은 관리자 프로그램과 같아야 한다.</summary>
public enum MessageType : byte
{
    Hello = 1,
    Challenge = 2,
    Auth = 3,
    AuthResult = 4,
    ResumeGrant = 5,
    DeviceAuth = 6,
    DeviceRegister = 7,
    DeviceRegistered = 8,
    DeviceRemove = 9,
    Ping = 10,
    Bye = 11,
    StartStream = 20,
    StopStream = 21,
    Frame = 22,
    ControlState = 23,
    ControlActivity = 24,
    AgentInfo = 25,
    MonitorList = 26,
    SelectMonitor = 27,
    DrawStroke = 28,
    DrawClear = 29,
    MouseMove = 30,
    MouseButton = 31,
    MouseWheel = 32,
    Key = 33,
    SecureAttention = 34,
    RestartRequest = 35,
    RestartNotice = 36,
    FileOffer = 40,
    FileAccept = 41,
    FileChunk = 42,
    FileEnd = 43,
    FileResult = 44,
    FileCancel = 45,
    BrowseRequest = 46,
    BrowseResponse = 47,
    PullRequest = 48,
}

/// <summary>AuthResult의 상태. 한 바이트로 보낸다.</summary>
public enum AuthStatus : byte
{
    Ok = 0,
    VersionMismatch = 1,
    WrongKey = 2,
    ResumeExpired = 3,
    DeviceRejected = 4,
    Blocked = 5,
    ServerBusy = 6,
}

public enum MouseButtonKind : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

public enum TransferDirection
{
    Outgoing,
    Incoming,
}

/// <summary>끝난 상태는 모두 Completed 뒤에 둔다 — FileTransfer.IsFinished가 순서에 기대고 있다.</summary>
public enum TransferState
{
    Waiting,
    Transferring,
    Completed,
    Cancelled,
    Rejected,
    Failed,
}
