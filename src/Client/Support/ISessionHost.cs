using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Shared;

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

    /// <summary>이 PC의 살아 있는 세션들(다른 상담원에게 제어 중임을 알린다).</summary>
    IReadOnlyCollection<SupportSession> Sessions { get; }

    /// <summary>세션마다 하나의 화면 캡처(ScreenStreamer).</summary>
    IScreenCapture CreateCapture(Func<bool> controlAllowed);

    IInputInjector Input { get; }

    /// <summary>모니터(주 모니터가 먼저)와 고른 것(-1 = 전체). 바뀌면 MonitorsChanged.</summary>
    IReadOnlyList<Rectangle> Monitors { get; }
    int SelectedMonitor { get; }
    bool SelectMonitor(int index);
    event Action? MonitorsChanged;

    /// <summary>화면 펜(DrawOverlay). owner는 그린 세션이다.</summary>
    void Draw(object owner, DrawStrokeMessage stroke);
    void ClearDrawing(object owner);

    /// <summary>다시 시작을 고객에게 묻는다(RestartNoticeForm의 초읽기). 승인이나 시간 만료면 true.</summary>
    Task<bool> AskRestartAsync();
    /// <summary>다시 켜진 뒤 이어 붙일 상태를 남긴다(RestartResume.Save).</summary>
    bool SaveRestart(RestartResume.State state);
    /// <summary>Windows를 다시 시작한다.</summary>
    bool RestartWindows();

    /// <summary>서비스에 Ctrl+Alt+Del을 부탁한다. 서비스가 띄운 프로그램이 아니면 false.</summary>
    bool SecureAttention();

    /// <summary>받은 파일을 둘 폴더(고객의 다운로드 폴더).</summary>
    string ReceiveFolder { get; }

    /// <summary>상담원이 보내는 파일을 받을지 고객에게 묻는다(실행 파일이면 경고와 함께).</summary>
    Task<bool> AcceptFileAsync(IncomingFileOffer offer);

    /// <summary>전송의 진행을 보여 준다(TransferListView.Track).</summary>
    void TrackTransfer(FileTransferManager manager, FileTransfer transfer);

    /// <summary>세션이 사는 동안의 알림(BannerForm). 그 "연결 끊기"가 disconnect를 부른다.</summary>
    IBanner ShowBanner(Action disconnect);
}

/// <summary>연결 중임을 알리는 표시.</summary>
internal interface IBanner
{
    void SetMessage(string text);
    void Show();
    void Close();
}
