/*
 * Streams one screen region as JPEG frames at a set rate, scaling large regions down to pixel and
 * side limits and sending a frame only when its raw pixels change or the input-block state
 * changes. Start cancels any running loop and launches a new one on the thread pool; the outer
 * loop restarts capture after a failure, falling back to the primary monitor and waiting one
 * second. Each tick polls the block state, captures with GDI or the service's desktop helper,
 * draws the cursor, compares the bytes with the last frame, then overlays a red warning strip
 * before encoding. Only _cts is shared across threads, guarded by _lock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObvaRio.Client.Network;
using ObvaRio.Client.Service;
using ObvaRio.Shared;
using ObvaRio.Win7;
using static ObvaRio.Client.Platform.NativeMethods;

namespace ObvaRio.Client.Platform;

internal sealed class ScreenStreamer : IScreenCapture
{
    /// <summary>
    /// Called on every block poll and handed to Elevation.DetectInputBlock.
    /// </summary>
    private readonly Func<bool> _controlAllowed;
    private readonly object _lock = new();
    /// <summary>
    /// Non-null while a loop is meant to run; each Start replaces it and Stop clears it, which is
    /// what IsRunning reports.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Block state and monitor layout are polled at most this often, not on every frame.
    /// </summary>
    private static readonly TimeSpan BlockCheckInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Looked up once per type; First throws if no JPEG encoder is registered.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    // 보내는 프레임 상한 — 상대 PC가 고해상도(4K+)일 때 대역폭/CPU 폭주 방지
    private const long MaxSendPixels = 8_294_400;  // ≈ 3840×2160
    private const int MaxSendSide = 8192;

    // 인코딩된 프레임 한 장의 크기 상한 — 넘으면 보내지 않는다
    private const long MaxFrameBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Win32 values passed to SetStretchBltMode, StretchBlt and DrawIconEx; CURSOR_SHOWING is
    /// compared exactly against CURSORINFO.flags.
    /// </summary>
    private const int HALFTONE = 4;
    private const uint SRCCOPY = 0x00CC0020;
    private const int CURSOR_SHOWING = 0x00000001;
    private const int DI_NORMAL = 0x0003;

    public ScreenStreamer(Func<bool> controlAllowed) { _controlAllowed = controlAllowed; }

    public bool IsRunning { get { lock (_lock) return _cts != null; } }

    public void Start(int fps, int quality, Action<byte[]> frameReady)
    {
        CancellationToken ct;
        lock (_lock)
        {
            // The old loop is only signalled, not awaited, so it may still be finishing its
            // current tick when the new one starts.
            _cts?.Cancel();                                    // 이전 루프 종료
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // Passing ct means a Stop before the task is scheduled keeps the loop from running at
            // all.
            Task.Run(() => LoopAsync(fps, quality, frameReady, ct), ct);
        }
    }

    public void Stop()
    {
        lock (_lock) { _cts?.Cancel(); _cts = null; }
    }

    // ---------------- 캡처 루프 ----------------

    private async Task LoopAsync(int fps, int quality, Action<byte[]> frameReady, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // CaptureLoopAsync returns false only when an unexpected exception escaped a capture
            // tick.
            if (await CaptureLoopAsync(fps, quality, frameReady, ct)) break;   // true = 정상 종료(취소)
            MonitorLayout.FallBackToPrimary();                  // 캡처 실패 → 주모니터로 복귀
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>캡처 루프. true면 정상 종료, false면 실패(재시작 필요)</summary>
    private async Task<bool> CaptureLoopAsync(int fps, int quality, Action<byte[]> frameReady, CancellationToken ct)
    {
        // For example, fps 10 gives a 100 ms frame budget.
        var interval = TimeSpan.FromSeconds(1.0 / fps);
        using var encoderParams = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, (long)quality) } };
        Bitmap? bitmap = null;
        Font? stripFont = null;
        // Two buffers are swapped rather than reallocated; previous holds the last sent frame's
        // pixels without the strip.
        byte[]? previous = null;
        byte[]? current = null;

        var block = InputBlock.None;        // 최근 체크 결과 (폴링 주기마다 갱신)
        var sentBlock = InputBlock.None;    // 스트립 포함해 마지막으로 보낸 프레임의 상태
        // Zero makes the first tick poll immediately.
        var nextCheck = 0L;
        var lastBounds = Rectangle.Empty;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var start = Stopwatch.GetTimestamp();

                // 입력 차단/해제는 상시 감시 — 캡처 실패와 무관하게 진행
                if (start >= nextCheck)
                {
                    block = CheckBlock();
                    // Layout errors are swallowed so they cannot stop capture.
                    try { MonitorLayout.CheckChanged(); } catch { }
                    // Converts 500 ms into Stopwatch ticks for comparison with GetTimestamp.
                    nextCheck = start + (long)(BlockCheckInterval.TotalSeconds * Stopwatch.Frequency);
                }

                var bounds = MonitorLayout.Region;      // 공유 전체 화면 영역
                var send = SendSize(bounds.Size);
                // A new send size needs a new bitmap, and the old previous bytes no longer match
                // its layout.
                if (bitmap == null || bitmap.Width != send.Width || bitmap.Height != send.Height)
                {
                    bitmap?.Dispose();
                    bitmap = new Bitmap(send.Width, send.Height, PixelFormat.Format24bppRgb);
                    previous = null;
                }
                // A moved region of the same size would otherwise compare equal against a
                // different area.
                if (bounds != lastBounds) { previous = null; lastBounds = bounds; }

                bool ok = Capture(bitmap, bounds);

                var frameChanged = false;
                if (ok)
                {
                    // The raw bytes, stride padding included, are copied before SendFrame draws
                    // the strip, so comparisons never see strip pixels.
                    var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    var size = data.Stride * data.Height;
                    if (current == null || current.Length != size) current = new byte[size];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, current, 0, size);
                    bitmap.UnlockBits(data);

                    // The first frame after a reset is always treated as changed.
                    frameChanged = previous == null || !current.AsSpan().SequenceEqual(previous);
                    // A block-state change resends unchanged pixels so the strip appears or
                    // disappears.
                    if (frameChanged || block != sentBlock)
                    {
                        SendFrame(bitmap, block, ref stripFont);
                        sentBlock = block;
                    }
                    // After the swap current may be null or an old buffer; the next tick
                    // reallocates if its size is wrong.
                    if (frameChanged) (current, previous) = (previous!, current);   // previous = 이번 프레임
                }
                else if (block != sentBlock && previous != null)
                {
                    // 캡처 실패(보안 전환 직후 등) — 직전 프레임에 스트립만 얹어 재전송
                    var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    // The saved bytes are restored only if the bitmap still has the same layout.
                    var match = data.Stride * data.Height == previous.Length;
                    if (match) System.Runtime.InteropServices.Marshal.Copy(previous, 0, data.Scan0, previous.Length);
                    bitmap.UnlockBits(data);
                    if (match)
                    {
                        SendFrame(bitmap, block, ref stripFont);
                        sentBlock = block;
                    }
                }

                // fps 유지 — 캡처·전송 시간을 뺀 나머지만 대기
                var remaining = interval - Win7Compat.GetElapsedTime(start);
                // At least 1 ms is awaited so a slow tick still yields; cancelling during the
                // delay throws and ends the loop as a normal stop.
                await Task.Delay(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1), ct);
            }
            return true;    // 루프 조건(취소) 탈출 = 정상 종료
        }
        catch (OperationCanceledException) { return true; }
        catch (Exception) { return false; }                    // 캡처 실패 → 재시작
        finally
        {
            bitmap?.Dispose();
            stripFont?.Dispose();
        }

        // 차단 안내 스트립을 얹고 JPEG로 인코딩해 프레임 메시지로 보낸다
        void SendFrame(Bitmap frame, InputBlock strip, ref Font? font)
        {
            // A null text means no strip is drawn.
            var text = InputBlockRules.Text(strip);
            if (text != null) DrawStrip(frame, text, ref font);
            using var ms = new MemoryStream();
            frame.Save(ms, JpegCodec, encoderParams);
            // Frames over 8 MB are dropped silently.
            if (ms.Length <= MaxFrameBytes)
            {
                // GetBuffer avoids a copy; the segment is cut to the written length because the
                // buffer can be longer.
                var jpeg = new ArraySegment<byte>(ms.GetBuffer(), 0, (int)ms.Length);
                frameReady(new FrameMessage(frame.Width, frame.Height, jpeg).Encode());
            }
        }
    }

    private InputBlock CheckBlock()
    {
        // A detection failure counts as no block.
        try { return Elevation.DetectInputBlock(_controlAllowed()); }
        catch { return InputBlock.None; }
    }

    // ---------------- 입력 차단 안내 스트립 ----------------

    private static void DrawStrip(Bitmap frame, string text, ref Font? font)
    {
        // Strip height is one twenty-second of the frame, clamped to 28–64 px: 1080 px gives 49 px
        // with a 20.58 px font, while 2160 px hits the 64 px cap.
        var line = Math.Clamp(frame.Height / 22, 28, 64);
        var size = line * 0.42f;
        // The font is rebuilt only when the target size changes, e.g. after a resolution change.
        if (font is null || Math.Abs(font.Size - size) > 0.01f)
        {
            font?.Dispose();
            font = new Font("Malgun Gothic", size, FontStyle.Bold, GraphicsUnit.Pixel);
        }
        using var g = Graphics.FromImage(frame);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var strip = new Rectangle(0, 0, frame.Width, line);
        using (var fill = new SolidBrush(Color.FromArgb(200, 16, 16)))
            g.FillRectangle(fill, strip);
        using var sf = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        // NoWrap with ellipsis trimming keeps long text on the single strip line.
        g.DrawString("⚠ " + text, font, Brushes.White, strip, sf);
    }

    private static Size SendSize(Size full)
    {
        // 픽셀 수 상한 + 변 길이 상한 동시 준수
        double scale = Math.Min(1.0, Math.Sqrt((double)MaxSendPixels / ((long)full.Width * full.Height)));
        // For 7680×4320 the pixel cap gives √0.25 = 0.5, so 3840×2160; for 16384×1024 the side cap
        // 8192/16384 = 0.5 wins over 0.70, giving 8192×512.
        scale = Math.Min(scale, Math.Min((double)MaxSendSide / full.Width, (double)MaxSendSide / full.Height));
        return scale >= 1.0
            ? full
            : new Size(Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale)));
    }

    // ---------------- 캡처 ----------------

    private static bool Capture(Bitmap bitmap, Rectangle bounds)
    {
        // 서비스가 올라온 세션에서 보안 화면(UAC/Ctrl+Alt+Del) 중이면
        // 캡처도 보안 데스크톱 스레드에서 해야 한다 — 서비스 본연의 역할
        if (ServiceClient.LaunchedByService && Elevation.InputDesktopIsSecure()
            && DesktopHelperClient.TryCapture(bitmap, bounds))
            return true;

        // A Win32Exception from the screen copy, such as on a secure desktop, is handed to the
        // desktop helper only when running under the service; otherwise this tick yields no frame.
        try
        {
            // A bitmap at full size takes a direct copy; a smaller one needs StretchBlt so the
            // whole region fits.
            using var g = Graphics.FromImage(bitmap);

            // ① 전체 화면을 한 장으로 캡처 — 비트맵 크기가 바뀌면 화면 전체를 보낸다(축소)
            if (bitmap.Width == bounds.Width && bitmap.Height == bounds.Height)
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            else if (!StretchFromScreen(g, bitmap.Size, bounds))
                return false;

            // Cursor position is scaled by the width ratio, which matches height because SendSize
            // keeps the aspect.
            DrawCursor(g, bounds, (double)bitmap.Width / bounds.Width);
            return true;
        }
        catch (Win32Exception)
        {
            // ② 보안 화면 중이면 헬퍼(보안 데스크톱 스레드)에서 캡처
            return ServiceClient.LaunchedByService
                && DesktopHelperClient.TryCapture(bitmap, bounds);     // 실패 시 한 바퀴 재시작
        }
    }

    /// <summary>화면을 비트맵 크기로 축소해 캡처 — 큰 비트맵으로 넘치면 잘려서 화면 전체를 담지 못한다</summary>
    private static bool StretchFromScreen(Graphics g, Size dest, Rectangle bounds)
    {
        // The Graphics stays locked while its HDC is held; the finally releases the screen DC and
        // the HDC together.
        var hdc = g.GetHdc();
        var screen = GetDC(nint.Zero);
        try
        {
            // Without a screen DC the capture fails and the caller skips sending this tick.
            if (screen == 0)
                return false;
            SetStretchBltMode(hdc, HALFTONE);    // 축소 품질
            return StretchBlt(hdc, 0, 0, dest.Width, dest.Height,
                screen, bounds.X, bounds.Y, bounds.Width, bounds.Height, SRCCOPY);
        }
        finally
        {
            if (screen != 0) ReleaseDC(nint.Zero, screen);
            g.ReleaseHdc(hdc);
        }
    }

    /// <summary>커서 모양을 캡처본 위에 그린다(CURSORINFO.ptScreenPos는 핫스팟 기준)</summary>
    private static void DrawCursor(Graphics g, Rectangle bounds, double scale)
    {
        // GetCursorInfo requires cbSize to be set before the call.
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };

        // A hidden cursor or any other flag value leaves the frame without a cursor.
        if (!GetCursorInfo(ref info) || info.flags != CURSOR_SHOWING || info.hCursor == 0)
            return;

        int hx = 0, hy = 0;
        // GetIconInfo creates mask and colour bitmaps that the caller must delete; if it fails,
        // the hotspot stays at 0,0.
        if (GetIconInfo(info.hCursor, out var icon))
        {
            hx = icon.xHotspot;
            hy = icon.yHotspot;
            if (icon.hbmMask != 0) DeleteObject(icon.hbmMask);
            if (icon.hbmColor != 0) DeleteObject(icon.hbmColor);
        }

        var hdc = g.GetHdc();
        try
        {
            // 커서 핫스팟 기준 → 캡처 영역 기준으로 옮겨 그린다(뷰어 쪽에서 전체 화면으로 되돌림)
            DrawIconEx(hdc,
                (int)((info.ptScreenPos.x - bounds.X) * scale) - hx,
                (int)((info.ptScreenPos.y - bounds.Y) * scale) - hy,
                info.hCursor, 0, 0, 0u, 0, DI_NORMAL);
        }
        finally
        {
            // The HDC must be released before the Graphics is used or disposed.
            g.ReleaseHdc(hdc);
        }
    }
}
