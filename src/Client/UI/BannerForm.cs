using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObvaRio.Client.UI;

/// <summary>상담원 제어가 시작되었음을 사용자에게 알린다.</summary>
/// <remarks>
/// 창 대신 시스템 트레이 아이콘(빨간 점이 붙은 아이콘)으로 표시하고, 연결 끊기는 트레이 메뉴에 둔다.
/// 표시할 때 풍선 알림을 띄우고, 문구가 바뀌면 도배 방지로 30초에 한 번만 다시 띄운다.
/// </remarks>
sealed class BannerForm
{
    const string Title = "ObvaRio";
    static readonly TimeSpan NoticeGap = TimeSpan.FromSeconds(30);

    /// <summary>모든 배너가 공유하는 트레이 아이콘 하나. 메시지는 현재 세션 것으로 갱신한다.</summary>
    static NotifyIcon? s_tray;
    static ToolStripMenuItem? s_head;
    static Icon? s_icon;
    /// <summary>지금 트레이 메시지를 쥐고 있는 배너(가장 최근에 띄워진 세션의 것).</summary>
    static BannerForm? s_current;
    /// <summary>띄워진 뒤 아직 닫히지 않은 배너들(띄운 순서).</summary>
    static readonly List<BannerForm> s_shown = [];

    readonly Action _disconnect;
    bool _shown, _closed;
    string _message = "상담원이 화면을 보고 있습니다";
    DateTime _lastNotice = DateTime.MinValue;

    public BannerForm(Action disconnect)
    {
        _disconnect = disconnect;
        EnsureTray();
    }

    public void SetMessage(string text)
    {
        // Same text is ignored, so repeated updates never count toward the notice gap.
        if (_closed || text == _message) return;
        _message = text;
        // Only the newest shown banner writes to the shared tray, so an older session cannot
        // overwrite the current message.
        if (s_current == this) ApplyText();
        // A changed message re-notifies only after 30 seconds since the last balloon; the text
        // still updates every time.
        if (_shown && DateTime.UtcNow - _lastNotice >= NoticeGap) ShowNotice();
    }

    public void Show()
    {
        if (_closed || _shown) return;
        _shown = true;
        s_shown.Add(this);
        s_current = this;
        ApplyText();
        s_tray!.Visible = true;
        ShowNotice();
    }

    public void Close()                                 // 멱등
    {
        if (_closed) return;
        _closed = true;
        s_shown.Remove(this);
        // An older banner closing leaves the icon visible for the session that took it over; the
        // current one closing hands the tray back to the newest session still shown.
        if (s_current == this)
        {
            s_current = s_shown.LastOrDefault();
            if (s_current is null) s_tray!.Visible = false;
            else s_current.ApplyText();
        }
    }

    void ApplyText()
    {
        s_tray!.Text = TrimTip(_message);
        s_head!.Text = "● " + _message;
    }

    void ShowNotice()
    {
        _lastNotice = DateTime.UtcNow;
        try
        { s_tray!.ShowBalloonTip(8000, Title, "● " + _message + "\n연결을 끊으려면 오른쪽 아래 TELBENEX 아이콘(빨간 점)을 오른쪽 클릭 → [연결 끊기]", ToolTipIcon.Info); }
        catch (Exception) { /* 알림 실패가 연결을 막지는 않는다 */ }
    }

    /// <summary>트레이 아이콘은 한 번만 만든다 - 세션이 여러 개여도 공유한다.</summary>
    static void EnsureTray()
    {
        if (s_tray != null) return;
        s_icon = MakeConnectedIcon();

        var menu = new ContextMenuStrip();
        s_head = new ToolStripMenuItem("● 상담원이 화면을 보고 있습니다") { Enabled = false };
        menu.Items.Add(s_head);
        menu.Items.Add(new ToolStripSeparator());
        // The menu always disconnects the current session, not the banner that built the tray.
        menu.Items.Add("연결 끊기", null, (_, _) => s_current?._disconnect());

        s_tray = new NotifyIcon { Icon = s_icon, ContextMenuStrip = menu, Text = Title };
        s_tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) s_current?.ShowNotice(); };
        // The handler captures the menu and icon created here; it runs once at exit and frees
        // them.
        Application.ApplicationExit += (_, _) =>        // 앱이 끝날 때 아이콘을 내린다
        {
            s_current = null;
            s_tray.Visible = false;
            s_tray.Dispose();
            menu.Dispose();
            s_icon.Dispose();
        };
    }

    /// <summary>NOTIFYICONDATA.szTip은 최대 63자(+널).</summary>
    static string TrimTip(string text)
    {
        var tip = "TELBENEX - " + text;
        // Keeps the tooltip at 63 characters: a 64-character tip becomes its first 62 characters
        // plus the ellipsis.
        return tip.Length <= 63 ? tip : tip[..62] + "…";
    }

    /// <summary>작은 트레이 칸(SM_CXSMICON)에 맞춘 Brand.TrayIcon과 연결됨 표시(우하단 빨간 점)를 그린 아이콘.</summary>
    static Icon MakeConnectedIcon()
    {
        Size size = SystemInformation.SmallIconSize;
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Icon logo = Brand.TrayIcon())
                g.DrawIcon(logo, new Rectangle(Point.Empty, size));
            int dot = Math.Max(6, size.Width / 2);      // 트레이 크기에 맞춘 우하단 통신 표시
            // The dot is drawn one pixel smaller so the white ring stays inside the bitmap edge;
            // at a 16 px icon the dot is 8 px wide in the lower-right corner.
            var dotRect = new Rectangle(size.Width - dot, size.Height - dot, dot - 1, dot - 1);
            using var redDot = new SolidBrush(Color.FromArgb(230, 30, 30));
            g.FillEllipse(redDot, dotRect);
            using var ring = new Pen(Color.White);
            g.DrawEllipse(ring, dotRect);
        }
        // GetHicon returns an unmanaged handle that Icon.FromHandle does not own, so the clone
        // keeps the image and the handle is always destroyed in finally.
        IntPtr handle = bitmap.GetHicon();              // 아이콘을 복제한 뒤 핸들은 해제한다
        try { using var tmp = Icon.FromHandle(handle); return (Icon)tmp.Clone(); }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr hIcon);
}
