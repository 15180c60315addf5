namespace ObvaRio.Client.Platform;

/// <summary>상담원의 입력이 이 PC에 닿지 못하는 까닭.</summary>
internal enum InputBlock
{
    None,
    /// <summary>보안 데스크톱(UAC 확인 창, Ctrl+Alt+Del 화면).</summary>
    SecureDesktop,
    /// <summary>관리자 권한 창이 앞에 있고 이 프로그램은 일반 권한이다.</summary>
    ElevatedWindow,
}

/// <summary>화면 위쪽에 얹어 상담원에게 보여 주는 안내 글.</summary>
internal static class InputBlockRules
{
    public static string? Text(InputBlock block) => block switch
    {
        InputBlock.SecureDesktop => "고객 PC에 보안 화면(Windows 확인 창 등)이 떠 있어 조작할 수 없습니다. 고객에게 직접 눌러 달라고 해 주세요.",
        InputBlock.ElevatedWindow => "관리자 권한 창이 앞에 있어 조작할 수 없습니다. 고객에게 창을 닫거나 직접 눌러 달라고 해 주세요.",
        _ => null,
    };
}

/// <summary>화면 캡처 한 가지. 프레임은 FrameMessage 본문으로 넘긴다.</summary>
internal interface IScreenCapture
{
    bool IsRunning { get; }
    void Start(int fps, int quality, Action<byte[]> frameReady);
    void Stop();
}
