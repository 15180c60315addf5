using System.Runtime.InteropServices;

namespace ObvaRio.Common;

/// <summary>
/// 프로그램 아이콘. 원래 그림은 이 저장소에 없어 빈(투명한) 자리 표시 아이콘을 쓴다.
/// </summary>
internal static class Brand
{
    private static Icon? s_appIcon;

    public static Icon AppIcon => s_appIcon ??= Blank(32);

    /// <summary>트레이용 새 아이콘. 받은 쪽이 Dispose한다.</summary>
    public static Icon TrayIcon() => Blank(SystemInformation.SmallIconSize.Width);

    private static Icon Blank(int size)
    {
        using var bitmap = new Bitmap(size, size);
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(handle);
            return (Icon)icon.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
