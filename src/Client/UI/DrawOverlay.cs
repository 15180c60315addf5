using System.Drawing.Drawing2D;
using System.Linq;
using ObvaRio.Client.Platform;
using ObvaRio.Shared;

namespace ObvaRio.Client.UI;

/// <summary>
/// 상담원의 "그리기" 모드 필기를 사용자 화면 위에 그립니다.
/// </summary>
/// <remarks>
/// <para>
/// 이 오버레이는 화면에 아무 입력도 주입하지 않고 그림만 띄웁니다.
/// </para>
/// <para>
/// 그림이 한없이 쌓이지 않도록 <see cref="MaxPointsPerAgent"/>로 상담원당 점 수를 제한하고, 모니터 배치가 바뀌면 그림을 치웁니다.
/// </para>
/// <para>
/// 색은 빨간색과 파란색 두 가지입니다.
/// </para>
/// </remarks>
internal static class DrawOverlay
{
    /// <summary>상담원 한 명이 그릴 수 있는 점 수. 넘으면 가장 오래된 선부터 잘라냅니다.</summary>
    private const int MaxPointsPerAgent = 20000;

    /// <summary>UI 스레드 작업이 밀리지 않도록, Update가 이미 예약해 두었으면 새 예약을 하지 않습니다.</summary>
    private static int s_refreshPending;

    private static readonly object s_lock = new();
    private static readonly Dictionary<object, List<Stroke>> s_strokes = [];
    private static readonly Dictionary<object, int> s_counts = [];
    private static Control? s_ui;
    private static OverlayForm? s_form;

    /// <summary>
    /// 그림을 띄울 UI 스레드의 컨트롤을 정합니다. 처음 부를 때 모니터 배치가 바뀌면 그림을 치우도록 구독합니다.
    /// </summary>
    public static void Attach(Control ui)
    {
        // The monitor-layout handler is subscribed only on the first call, so calling Attach again
        // swaps the control without adding a second handler.
        var first = s_ui is null;
        s_ui = ui;
        if (first)
            MonitorLayout.Changed += ClearAll;
    }

    /// <summary>
    /// 상담원의 한 선을 받아 그립니다. <see cref="DrawStrokeMessage.NewStroke"/>가
    /// <see langword="true"/>이거나 색이 바뀌면 새 선을 시작합니다.
    /// </summary>
    public static void Add(object owner, DrawStrokeMessage m)
    {
        lock (s_lock)
        {
            if (!s_strokes.TryGetValue(owner, out var list))
                s_strokes[owner] = list = [];

            // A new stroke starts when the message asks for one, when the owner has none yet, or
            // when the colour differs from the last stroke.
            if (m.NewStroke || list.Count == 0 || list[^1].Color != m.Color)
                list.Add(new Stroke(m.Color));
            list[^1].Points.AddRange(m.Points);

            // This is the running total for this owner including the new points. For example,
            // 19900 stored plus 400 received gives 20400.
            var count = s_counts.GetValueOrDefault(owner) + m.Points.Count;
            // Whole oldest strokes are dropped first. The newest stroke is never removed whole,
            // because at least one must remain. For example, 20400 minus a 300-point oldest stroke
            // gives 20100.
            while (count > MaxPointsPerAgent && list.Count > 1)
            {
                count -= list[0].Points.Count;
                list.RemoveAt(0);
            }
            // If one stroke is left and it is still over the limit, its oldest points are trimmed.
            // For example, 20100 trims 100 points, leaving exactly 20000.
            if (count > MaxPointsPerAgent)
            {
                list[0].Points.RemoveRange(0, count - MaxPointsPerAgent);
                count = MaxPointsPerAgent;
            }
            s_counts[owner] = count;
        }

        Refresh();
    }

    public static void Clear(object owner)
    {
        bool had;
        lock (s_lock)
        {
            had = s_strokes.Remove(owner);
            s_counts.Remove(owner);
        }
        if (had)
            Refresh();
    }

    /// <summary>화면 배치가 바뀔 때 모든 그림을 치웁니다.</summary>
    private static void ClearAll()
    {
        bool had;
        lock (s_lock)
        {
            had = s_strokes.Count > 0;
            s_strokes.Clear();
            s_counts.Clear();
        }
        if (had)
            Refresh();
    }

    private static (byte Color, (ushort X, ushort Y)[] Points)[] Snapshot()
    {
        // Points are copied to arrays under the lock, so painting on the UI thread never reads a
        // list that Add is changing.
        lock (s_lock)
            return s_strokes.Values
                .SelectMany(l => l)
                .Select(s => (s.Color, s.Points.ToArray()))
                .ToArray();
    }

    private static void Refresh()
    {
        var ui = s_ui;
        // Before a handle exists, nothing is scheduled. The strokes stay stored and appear on the
        // next refresh.
        if (ui is null || ui.IsDisposed || !ui.IsHandleCreated)
            return;

        // 잠금 밖에서 예약. Update가 실행될 때까지 들어온 그림은 <see cref="Snapshot"/>이 최신 상태로 다시 읽습니다.
        if (Interlocked.Exchange(ref s_refreshPending, 1) == 1)
            return;
        try
        {
            // await가 아니라 BeginInvoke — 호출자(채널 수신)는 순서대로 들어오는 그림을 밀리면 안 됩니다.
            ui.BeginInvoke(Update);
        }
        catch (InvalidOperationException)
        {
            // If BeginInvoke throws, the flag is reset so a later Add or Clear can schedule again.
            Volatile.Write(ref s_refreshPending, 0);
        }
    }

    private static void Update()
    {
        // The flag is cleared before taking the snapshot, so a stroke arriving during this pass
        // schedules another pass instead of being lost.
        Volatile.Write(ref s_refreshPending, 0);

        var strokes = Snapshot();
        // With nothing to draw, the window is closed and disposed. The next stroke creates a new
        // one.
        if (strokes.Length == 0)
        {
            s_form?.Close();
            s_form?.Dispose();
            s_form = null;
            return;
        }

        Rectangle bounds;
        try
        {
            bounds = MonitorLayout.Region;
        }
        catch (Exception)
        {
            return; // 모니터 배치를 읽지 못하면 이번에는 그리지 않습니다.
        }

        if (s_form is null || s_form.IsDisposed)
        {
            s_form = new OverlayForm();
            s_form.Show();
        }
        // Bounds are set only when they differ, to avoid resizing the window on every update.
        if (s_form.Bounds != bounds)
            s_form.Bounds = bounds;
        s_form.SetStrokes(strokes);
    }

    private sealed class Stroke
    {
        public Stroke(byte color) => Color = color;
        public byte Color { get; }
        public List<(ushort X, ushort Y)> Points { get; } = [];
    }

    /// <summary>화면 최상단에 떠 있는 투명하고 입력을 가로채지 않는 창 — TransparencyKey 구멍을 통과해 보입니다.</summary>
    private sealed class OverlayForm : Form
    {
        /// <summary>TransparencyKey로 지정할 마젠타 — 그림 색(빨강·파랑)과 겹치지 않습니다.</summary>
        private static readonly Color Key = Color.FromArgb(0xFF, 0x00, 0xFE);

        private (byte Color, (ushort X, ushort Y)[] Points)[] _strokes = [];

        public OverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // DPI에 따라 크기가 바뀌면 전체 모니터 영역을 벗어나 옆 모니터를 가립니다.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Key;
            TransparencyKey = Key;
            DoubleBuffered = true;
        }

        public void SetStrokes((byte Color, (ushort X, ushort Y)[] Points)[] strokes)
        {
            _strokes = strokes;
            Invalidate();
        }

        /// <summary>표시만 하므로 포커스를 뺏지 않습니다.</summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>DPI가 바뀌어도 창 크기를 바꾸지 않습니다 — 크기는 모니터 배치로만 정합니다.</summary>
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            // Cancelling keeps the window at the size set from the monitor layout.
            e.Cancel = true;
            base.OnDpiChanged(e);
        }

        // WS_EX_TRANSPARENT가 설정된 창은 마우스 클릭이 통과됩니다.
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80                  // WS_EX_TOOLWINDOW — 작업 표시줄에 표시하지 않음
                            | 0x20                  // WS_EX_TRANSPARENT — 마우스 클릭 통과
                            | 0x08                  // WS_EX_TOPMOST — 항상 위
                            | 0x8_0000              // WS_EX_LAYERED
                            | 0x0800_0000;          // WS_EX_NOACTIVATE — 포커스를 뺏지 않음
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Every pixel left in the key colour shows through, so anything not drawn stays
            // transparent.
            g.Clear(Key);

            // 창 크기에 비례한 선 굵기 — 최소 3픽셀.
            var width = Math.Max(3f, Math.Min(ClientSize.Width, ClientSize.Height) / 220f);
            // On a 1920x1080 window the width is 1080/220, about 4.9 pixels. Below 660 pixels on
            // the short side it stays at 3.
            using var red = new Pen(Color.FromArgb(230, 20, 20), width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };
            using var blue = new Pen(Color.FromArgb(20, 80, 230), width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };

            // The mapping is X 65535 to pixel Width-1. On 1920 wide, 32768 maps to about 959.5.
            foreach (var (color, raw) in _strokes)
            {
                var pen = color == 1 ? blue : red;  // 1 = 파란색, 그 밖은 빨간색

                // 정규화 좌표(0..65535)를 다시 픽셀로 — 마지막 픽셀은 65535에 대응하도록.
                var pts = raw.Select(p => new PointF(
                        p.X * (ClientSize.Width - 1) / 65535f,
                        p.Y * (ClientSize.Height - 1) / 65535f))
                    .ToArray();

                if (pts.Length == 1)   // 클릭(점 하나)은 선으로 그려지지 않으므로 원으로 표시
                {
                    using var brush = new SolidBrush(pen.Color);
                    g.FillEllipse(brush, pts[0].X - width / 2, pts[0].Y - width / 2, width, width);
                }
                else
                {
                    g.DrawLines(pen, pts);
                }
            }
        }
    }
}
