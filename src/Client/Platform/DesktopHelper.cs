using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using ObvaRio.Client.Service;
using ObvaRio.Win7;
using static ObvaRio.Client.Platform.NativeMethods;

namespace ObvaRio.Client.Platform;

/// <summary>
/// 화면 도우미(--desktop-helper). 서비스가 사용자 세션에 SYSTEM 토큰으로 띄우므로 보안 데스크톱(UAC 확인 창,
/// Ctrl+Alt+Del)도 캡처할 수 있다. 표준 입력으로 받은 "allow &lt;pid&gt;"의 고객 프로그램에만 답하고, 표준
/// 입력이 닫히면(서비스가 닫으면) 끝난다.
/// 요청: x, y, 너비, 높이, 보낼 너비, 보낼 높이(int32 6개). 답: 0 + 행 간격(int32) + 위에서부터의 24비트 행들, 실패면 1.
/// </summary>
internal static class DesktopHelper
{
    private const int HALFTONE = 4;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    public static string PipeName(int helperPid) => $"ObvaRio.DesktopHelper.{helperPid}";

    public static int Run()
    {
        var allowed = new HashSet<int>();
        using var stop = new CancellationTokenSource();
        new Thread(() =>
        {
            try
            {
                while (Console.In.ReadLine() is { } line)
                    if (line.StartsWith("allow ", StringComparison.Ordinal) && int.TryParse(line[6..], out var pid))
                        lock (allowed) allowed.Add(pid);
            }
            catch (IOException) { }
            stop.Cancel();
        }) { IsBackground = true }.Start();

        while (!stop.IsCancellationRequested)
        {
            using var pipe = Win7Compat.CreatePipe(PipeName(Environment.ProcessId), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ServiceInfo.PipeAcl());
            try { pipe.WaitForConnectionAsync(stop.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { break; }
            try
            {
                bool known;
                lock (allowed)
                    known = ServiceNative.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client) && allowed.Contains(client);
                if (known) Serve(pipe);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
        return 0;
    }

    private static void Serve(Stream pipe)
    {
        using var reader = new BinaryReader(pipe, Encoding.UTF8, leaveOpen: true);
        using var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
        int x = reader.ReadInt32(), y = reader.ReadInt32(), width = reader.ReadInt32(), height = reader.ReadInt32();
        int sendWidth = reader.ReadInt32(), sendHeight = reader.ReadInt32();
        byte[]? pixels = null;
        var stride = (sendWidth * 3 + 3) & ~3;
        if (width is > 0 and <= 16384 && height is > 0 and <= 16384 && sendWidth is > 0 and <= 8192 && sendHeight is > 0 and <= 8192)
        {
            // SetThreadDesktop needs a thread that owns no window yet, so each capture gets one.
            var thread = new Thread(() => pixels = CaptureInputDesktop(x, y, width, height, sendWidth, sendHeight, stride));
            thread.Start();
            thread.Join();
        }
        if (pixels is null)
        {
            writer.Write((byte)1);
            return;
        }
        writer.Write((byte)0);
        writer.Write(stride);
        writer.Write(pixels);
        writer.Flush();
    }

    private static byte[]? CaptureInputDesktop(int x, int y, int width, int height, int sendWidth, int sendHeight, int stride)
    {
        var desktop = OpenInputDesktop(0, false, GENERIC_ALL);
        if (desktop == 0) return null;
        // CloseDesktop fails on a desktop that is still the thread's own, so the thread goes back first.
        var previous = GetThreadDesktop(GetCurrentThreadId());
        nint screen = 0, memory = 0, dib = 0;
        try
        {
            if (!SetThreadDesktop(desktop) || (screen = GetDC(0)) == 0 || (memory = CreateCompatibleDC(screen)) == 0)
                return null;
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = sendWidth,
                biHeight = -sendHeight,       // 음수 = 위에서부터
                biPlanes = 1,
                biBitCount = 24,
            };
            if ((dib = CreateDIBSection(screen, ref header, DIB_RGB_COLORS, out var bits, 0, 0)) == 0) return null;
            var old = SelectObject(memory, dib);
            SetStretchBltMode(memory, HALFTONE);
            var ok = StretchBlt(memory, 0, 0, sendWidth, sendHeight, screen, x, y, width, height, SRCCOPY | CAPTUREBLT);
            SelectObject(memory, old);
            if (!ok) return null;
            var pixels = new byte[stride * sendHeight];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return pixels;
        }
        finally
        {
            if (dib != 0) DeleteObject(dib);
            if (memory != 0) DeleteDC(memory);
            if (screen != 0) ReleaseDC(0, screen);
            SetThreadDesktop(previous);
            CloseDesktop(desktop);
        }
    }
}

/// <summary>고객 프로그램 쪽: 서비스에 도우미를 붙여 달라고 해 pid를 알고, 그 파이프로 캡처를 받는다.</summary>
internal static class DesktopHelperClient
{
    private static int? s_helperPid;

    public static bool TryCapture(Bitmap bitmap, Rectangle bounds)
    {
        // A helper that went away is asked for again once; the service starts a new one.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if ((s_helperPid ??= ServiceClient.AttachHelper()) is not { } pid) return false;
            try
            {
                using var pipe = new NamedPipeClientStream(".", DesktopHelper.PipeName(pid), PipeDirection.InOut);
                pipe.Connect(1000);
                using var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
                foreach (var value in new[] { bounds.X, bounds.Y, bounds.Width, bounds.Height, bitmap.Width, bitmap.Height })
                    writer.Write(value);
                writer.Flush();
                using var reader = new BinaryReader(pipe, Encoding.UTF8, leaveOpen: true);
                if (reader.ReadByte() != 0) return false;
                var stride = reader.ReadInt32();
                var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    if (stride != data.Stride) return false;
                    var pixels = reader.ReadBytes(stride * bitmap.Height);
                    if (pixels.Length != stride * bitmap.Height) return false;
                    Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                    return true;
                }
                finally { bitmap.UnlockBits(data); }
            }
            catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
            {
                s_helperPid = null;
            }
        }
        return false;
    }
}
