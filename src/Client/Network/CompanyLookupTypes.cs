namespace ObvaRio.Client.Network;

/// <summary>회사 코드 조회의 결과.</summary>
enum CompanyLookupStatus
{
    Found,
    NotFound,
    InvalidCode,
    Busy,
    FakeRelay,
    Unsupported,
    NetworkError,
    Failed,
}

/// <summary>조회 결과로 설정 창이 할 일.</summary>
enum CompanyLookupAction
{
    /// <summary>찾은 회사와 보안 코드를 저장한다.</summary>
    Pin,
    /// <summary>저장된 보안 코드와 달라 고객에게 묻는다.</summary>
    AskChange,
    /// <summary>조회는 못 했지만 같은 회사의 저장된 보안 코드를 그대로 쓴다.</summary>
    KeepPinned,
    Reject,
}

/// <summary>직접 연결한 관리자의 인증서를 어떻게 볼지.</summary>
enum DirectAdminDecision
{
    Accept,
    Refuse,
    AskCustomer,
}
