/*
 * Installs a client update package named by a caller-supplied path, returning null on success or a
 * message on failure. The manifest, signature and zip beside that path are copied through
 * CopyLimited into a service-private folder. They are then checked in order: signature and
 * product, freshness against the newest issue time stored by SaveNewestIssued, a version above the
 * installed one, and the package SHA-256. Only then is the package extracted to staging and copied
 * over the install folder. Both temporary folders are removed whatever the outcome.
 */
using ObvaRio.Common;
using ObvaRio.Shared;
using ObvaRio.Win7;

namespace ObvaRio.Client.Service;

/// <summary>
/// 고객 프로그램이 내려받은 업데이트를 검증해 서비스 계정으로 설치한다.
/// 고객 프로그램은 설치 폴더에 닿을 수 없으니, 서비스 계정이 직접 한다.
/// </summary>
internal static class ServiceUpdater
{
    /// <summary>
    /// Caps the package at 512 MiB; the manifest and signature are capped at 64 KiB and 1 KiB.
    /// </summary>
    private const long MaxPackageBytes = 512L * 1024 * 1024;

    public static string? Install(string packagePath)
    {
        if (!UpdateTrust.Enabled) return "업데이트 키가 없습니다";
        // The path must sit on a drive, like C:\x\pkg.zip, end in .zip and contain no "..".
        // pathOnly strips ".zip", so the siblings read are C:\x\pkg.json and C:\x\pkg.sig.
        if (!packagePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || packagePath.Length < 4
            || !ObvaRio.Win7.Win7Compat.IsAsciiLetter(packagePath[0]) || packagePath[1] != ':' || packagePath[2] != '\\'
            || packagePath.Contains("..", StringComparison.Ordinal)) return "업데이트 파일 경로가 잘못되었습니다";
        var pathOnly = packagePath[..^4];
        var updateDir = Path.Combine(ServiceInfo.ServiceDataDir, "update");
        var staging = Path.Combine(ServiceInfo.ServiceDataDir, "staging");
        try
        {
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, recursive: true);
            ServiceInfo.EnsurePrivateDir(updateDir);
            var localPackage = Path.Combine(updateDir, "package.zip");

            var manifestBytes = CopyLimited(pathOnly + ".json", 65536);
            var signature = CopyLimited(pathOnly + ".sig", 1024);
            // The hash check and extraction below both read this private copy, not the caller's
            // file.
            File.WriteAllBytes(localPackage, CopyLimited(packagePath, MaxPackageBytes));
            if (!UpdateManifest.Verify(UpdateTrust.PublicKeyBytes, manifestBytes, signature)
                || UpdateManifest.Decode(manifestBytes) is not { Product: "client" } manifest)
                return "업데이트 서명이 맞지 않습니다";
            // 지금까지 설치한 것 중 가장 새 발급 시각과 견주어 신선도를 본다.
            var freshness = manifest.CheckFreshness(DateTime.UtcNow, LoadNewestIssued());
            if (freshness == UpdateManifest.Freshness.Expired) return "업데이트 정보가 만료되었습니다";
            if (freshness == UpdateManifest.Freshness.Future) return "업데이트 정보의 날짜가 미래입니다";
            // Any other result that is not Ok is rejected as well.
            if (freshness != UpdateManifest.Freshness.Ok) return "옛 업데이트 정보입니다";
            // A missing installed version counts as 0.0.0, and an equal version is rejected.
            var current = ServiceClient.InstalledVersion() ?? new Version(0, 0, 0);
            if (UpdateManifest.Normalize(manifest.ParsedVersion) <= UpdateManifest.Normalize(current))
                return "이미 같거나 새 버전이 설치되어 있습니다";
            using (var package = File.OpenRead(localPackage))
                if (!Convert.ToHexString(ObvaRio.Win7.Win7Compat.Sha256HashData(package))
                    .Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    return "업데이트 파일이 버전 정보와 다릅니다";

            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ServiceInfo.EnsurePrivateDir(staging);
            AutoUpdater.Extract(localPackage, staging);
            if (!File.Exists(Path.Combine(staging, ServiceInfo.ExeName)))
                return "업데이트 묶음에 " + ServiceInfo.ExeName + "가 없습니다";

            // 묶음에 든 파일로 설치 폴더의 파일을 바꾼다
            AutoUpdater.ReplaceFiles(staging, ServiceInfo.InstallDir);
            if (manifest.IssuedUtc is { } issued)
            {
                // 미래 시각은 기록하지 않도록 지금 시각을 넘기지 않는다.
                var u = issued.ToUniversalTime();
                SaveNewestIssued(u < DateTime.UtcNow ? u : DateTime.UtcNow);
            }
            Installer.WriteUninstallEntry(manifest.Version);
            PcHelperService.Log("업데이트 설치 v" + manifest.Version);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException or FormatException or ArgumentException)
        {
            // Only the exception type name is logged; exception types not listed here propagate to
            // the caller.
            PcHelperService.Log("업데이트 설치 오류: " + e.GetType().Name);
            return "업데이트를 설치하지 못했습니다";
        }
        finally
        {
            try { if (Directory.Exists(updateDir)) Directory.Delete(updateDir, recursive: true); }
            catch (Exception) { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (Exception) { }
        }
    }

    // 링크가 아니고 실제 경로가 사용자 업데이트 폴더 안에 있는 파일만, 크기를 제한해 읽는다.
    private static byte[] CopyLimited(string path, long max)
    {
        // Links and reparse points are refused before the file is opened.
        var link = new FileInfo(path);
        if (!link.Exists || link.LinkTarget is not null
            || (link.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("업데이트 파일이 없습니다");
        // FileShare.Read keeps others from writing while the file is checked and read.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new char[1024];
        var n = ServiceNative.GetFinalPathNameByHandleW(file.SafeFileHandle, buffer, buffer.Length, 0);
        // A zero result, or one that does not fit the 1024-char buffer, gives an empty string,
        // which fails the prefix check below.
        var final = n > 0 && n < buffer.Length ? new string(buffer, 0, n) : "";
        // The resolved path must be a local \\?\ path, not UNC, inside a per-user updates\client
        // folder.
        if (!final.StartsWith(@"\\?\", StringComparison.Ordinal)
            || final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            || !final.Contains(@"\AppData\Local\ObvaRio\updates\client\", StringComparison.OrdinalIgnoreCase))
            throw new IOException("업데이트 폴더 밖의 파일");
        // The size comes from the open handle, so it matches what is read.
        if (file.Length > max) throw new IOException("업데이트 파일이 너무 큽니다");
        var data = new byte[file.Length];
        file.ReadExactly(data);
        return data;
    }

    private static string NewestPath => Path.Combine(ServiceInfo.ServiceDataDir, "newest_issued.txt");

    private static DateTime? LoadNewestIssued()
    {
        try
        {
            // A missing, unreadable or unparsable file gives null. RoundtripKind keeps the UTC
            // kind written by the "O" format.
            return File.Exists(NewestPath)
                && DateTime.TryParse(File.ReadAllText(NewestPath), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var v)
                ? v : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void SaveNewestIssued(DateTime issuedUtc)
    {
        try
        {
            ServiceInfo.EnsurePrivateDir(ServiceInfo.ServiceDataDir);
            // Errors are ignored, leaving the previous value in place.
            File.WriteAllText(NewestPath, issuedUtc.ToString("O"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
