namespace ObvaRio.Client.Platform;

/// <summary>
/// 상담원에게 보여 줄 화면 영역: 모니터 하나 또는 모든 모니터(가상 화면). 모니터는 주 모니터가 먼저다.
/// 배치나 선택이 바뀌면 Changed가 울린다.
/// </summary>
internal static class MonitorLayout
{
    /// <summary>MonitorList에 담는 모니터 수 상한.</summary>
    public const int MaxMonitors = 5;
    /// <summary>모든 모니터를 고른 상태.</summary>
    public const int All = -1;

    private static readonly object s_lock = new();
    private static Rectangle[] s_monitors = Read();
    private static int s_selected = All;

    public static event Action? Changed;

    public static IReadOnlyList<Rectangle> Monitors { get { lock (s_lock) return s_monitors.Take(MaxMonitors).ToArray(); } }

    public static int Selected { get { lock (s_lock) return s_selected; } }

    /// <summary>지금 보여 줄 영역(화면 좌표).</summary>
    public static Rectangle Region
    {
        get
        {
            lock (s_lock)
                return s_selected >= 0 && s_selected < s_monitors.Length
                    ? s_monitors[s_selected]
                    : SystemInformation.VirtualScreen;
        }
    }

    /// <summary>모니터 하나(0부터) 또는 All을 고른다. 없는 번호면 false.</summary>
    public static bool Select(int index)
    {
        lock (s_lock)
        {
            if (index != All && (index < 0 || index >= Math.Min(s_monitors.Length, MaxMonitors))) return false;
            if (index == s_selected) return true;
            s_selected = index;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>고른 모니터를 캡처하지 못하면 주 모니터로 돌아간다.</summary>
    public static void FallBackToPrimary()
    {
        CheckChanged();
        Select(s_monitors.Length > 1 ? 0 : All);
    }

    /// <summary>모니터 배치가 바뀌었으면 새로 읽고 Changed를 울린다. 고른 모니터가 없어졌으면 전체로.</summary>
    public static void CheckChanged()
    {
        var now = Read();
        lock (s_lock)
        {
            if (now.SequenceEqual(s_monitors)) return;
            s_monitors = now;
            if (s_selected >= now.Length) s_selected = All;
        }
        Changed?.Invoke();
    }

    private static Rectangle[] Read() =>
        Screen.AllScreens.OrderByDescending(s => s.Primary).Select(s => s.Bounds).ToArray();
}
