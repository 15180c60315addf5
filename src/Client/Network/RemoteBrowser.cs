using System.IO;

using ObvaRio.Shared;

namespace ObvaRio.Client.Network;

/// <summary>
/// Directory listing for the admin file manager. Results cap at 4000
/// entries: beyond that an operator browses a file manager, not a listing.
/// </summary>
static class RemoteBrowser
{
    public static BrowseResponseMessage List(string path)
    {
        if (string.IsNullOrEmpty(path)) return ListDrives();
        var entries = new List<BrowseEntry>();
        var error = "";
        var truncated = false;
        try
        {
            var dir = new DirectoryInfo(path);
            // Folders that are both Hidden and System ($Recycle.Bin) are noise in a file manager.
            foreach (var d in dir.EnumerateDirectories())
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System))
                    != (FileAttributes.Hidden | FileAttributes.System))
                {
                    entries.Add(new BrowseEntry(d.Name, true, 0));
                    // The cap counts folders too, so a folder list of 4000 entries leaves no room
                    // for files and skips them entirely.
                    if (entries.Count >= 4000) { truncated = true; break; }
                }
            if (!truncated)
                foreach (var f in dir.EnumerateFiles())
                {
                    long size = 0;
                    // A file that vanishes or denies access between enumeration and the size query
                    // is still listed, with size 0.
                    try { size = f.Length; } catch { }
                    entries.Add(new BrowseEntry(f.Name, false, size));
                    if (entries.Count >= 4000) { truncated = true; break; }
                }
        }
        catch (UnauthorizedAccessException) { error = "접근 권한이 없습니다."; }
        catch (DirectoryNotFoundException) { error = "폴더를 찾을 수 없습니다."; }
        catch (IOException ex) { error = ex.Message; }
        catch (Exception) { error = "폴더를 열 수 없습니다."; }
        // On an exception the entries gathered before it are still returned alongside the error
        // text.
        return new(path, false, truncated, error, entries);
    }

    /// <summary>The drive list with user folders first: the admin usually wants Downloads or
    /// the desktop, not C:\Windows.</summary>
    static BrowseResponseMessage ListDrives()
    {
        var entries = new List<BrowseEntry>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                if (d.IsReady) entries.Add(new BrowseEntry(d.RootDirectory.FullName, true, 0));
        }
        catch (IOException) { } // optical/network drive gone between list and query
        foreach (var (sf, _) in new[] {
                     (Environment.SpecialFolder.DesktopDirectory, "바탕화면"),
                     (Environment.SpecialFolder.MyDocuments, "문서"),
                     (Environment.SpecialFolder.UserProfile, "사용자 폴더") })
        {
            var p = Environment.GetFolderPath(sf);
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                entries.Insert(0, new BrowseEntry(p, true, 0));
        }
        // An empty path marks this response as the top-level drive list.
        return new("", true, false, "", entries);
    }
}
