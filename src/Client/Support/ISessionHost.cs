namespace ObvaRio.Client.Support;

/// <summary>
/// 세션이 이 PC의 창과 Windows 기능에 닿는 곳. 프로그램(MainForm)은 진짜를, 테스트는 대신할 것을 준다.
/// </summary>
internal interface ISessionHost
{
    /// <summary>
    /// 직접 연결한 관리자를 처음 보거나(changed=false) 인증서가 바뀌었을 때(changed=true) 상담원이 불러 주는
    /// 보안 코드로 고객이 확인한다(SecurityCodeDialog). 맞으면 true.
    /// </summary>
    Task<bool> ConfirmAdminAsync(byte[] certificateHash, bool changed);
}
