using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using ObvaRio.Client.Service;
using ObvaRio.Shared;

namespace ObvaRio.Common;

/// <summary>
/// 자동 업데이트. 가끔 중계 서버에 새 버전을 묻고, UpdateTrust 키로 서명을 확인한 매니페스트의 파일을
/// %LocalAppData%\ObvaRio\updates\&lt;제품&gt;\에 받아(.json·.sig를 .zip 옆에 둔다) 해시를 확인한다.
/// 설치해도 될 때(canInstall) 서비스가 띄운 프로그램이면 서비스에 맡기고, 아니면 직접 프로그램 폴더의
/// 파일을 바꾼다. 바꾼 파일은 .old로 남았다가 다음 시작 때 지운다. 키가 비어 있으면 아무것도 하지 않는다.
/// </summary>
internal sealed class AutoUpdater : IDisposable
{
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private const string BackupSuffix = ".old";

    private readonly string _product;
    private readonly Func<string?> _relay;
    private readonly Func<bool> _canInstall;
    private readonly byte[] _trustKey;
    private readonly string _dir;
    private readonly string _programDir;
    private readonly Func<string, string>? _installViaService;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="relay">물어볼 중계 서버 주소. 없으면 null.</param>
    /// <param name="canInstall">지금 설치해도 되는지(상담 중이 아닌지).</param>
    /// <param name="trustKey">서명 확인 키. null이면 UpdateTrust.</param>
    /// <param name="downloadDir">받을 폴더. null이면 %LocalAppData%\ObvaRio\updates\&lt;제품&gt;.</param>
    /// <param name="programDir">바꿀 프로그램 폴더. null이면 이 프로그램의 폴더.</param>
    /// <param name="installViaService">서비스에 설치를 맡긴다: 설치했으면 "", 아니면 이유.</param>
    public AutoUpdater(string product, Func<string?> relay, Func<bool> canInstall, byte[]? trustKey,
        string? downloadDir, string? programDir, Func<string, string>? installViaService)
    {
        _product = product;
        _relay = relay;
        _canInstall = canInstall;
        _trustKey = trustKey ?? UpdateTrust.PublicKeyBytes;
        _dir = downloadDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio", "updates", product);
        _programDir = programDir ?? AppContext.BaseDirectory;
        _installViaService = installViaService;
    }

    public static Version CurrentVersion => typeof(AutoUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>서명 확인 키가 있어야 업데이트를 한다.</summary>
    public bool Enabled => _trustKey.Length > 0;

    /// <summary>업데이트를 설치했다 — 프로그램을 다시 시작해야 한다.</summary>
    public event Action? Installed;

    private string LastInstallPath => Path.Combine(_dir, "last_install.txt");
    private string NewestIssuedPath => Path.Combine(_dir, "newest_issued.txt");

    /// <summary>
    /// 시작할 때: 지난 실행에서 바꾼 파일의 백업을 지우고, 그때 설치한 결과를 알려 줄 글을 돌려주고(없으면
    /// null), 업데이트 확인을 시작한다.
    /// </summary>
    public string? OnStartup()
    {
        if (_installViaService is null)
        {
            try { DeleteBackups(_programDir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        var message = TakeLastInstall();
        if (Enabled) _ = LoopAsync(_cts.Token);
        return message;
    }

    /// <summary>창을 띄우기 전에: 받아 둔 검증된 업데이트가 있으면 지금 설치한다. 설치했으면 true.</summary>
    public bool InstallPendingNow() => Enabled && InstallPending();

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FirstCheck, ct);
            while (!ct.IsCancellationRequested)
            {
                await CheckAsync(ct);
                await Task.Delay(CheckInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// 중계 서버에 한 번 묻는다. 새 버전을 받아 검증해 두었으면(설치해도 되면 설치까지) true.
    /// </summary>
    internal async Task<bool> CheckAsync(CancellationToken ct)
    {
        if (!Enabled || _relay() is not { } relay || !RelayAddress.TryParse(relay, out var host, out var port))
            return false;
        await _gate.WaitAsync(ct);
        try
        {
            if (await UpdateDownloader.FetchManifestAsync(host, port, _product, ct) is not { } fetched
                || Accept(fetched.Manifest, fetched.Signature) is not { } manifest)
                return false;
            Directory.CreateDirectory(_dir);
            var basePath = Path.Combine(_dir, $"{_product}-{manifest.Version}");
            DeleteOtherVersions(basePath);
            await UpdateDownloader.DownloadAsync(host, port, _product, basePath + ".zip", manifest.Size, null, ct);
            if (!string.Equals(await UpdateDownloader.HashFileAsync(basePath + ".zip", ct), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A file that does not match is never resumed: the next check starts it again.
                File.Delete(basePath + ".zip");
                return false;
            }
            await File.WriteAllBytesAsync(basePath + ".json", fetched.Manifest, ct);
            await File.WriteAllBytesAsync(basePath + ".sig", fetched.Signature, ct);
            SaveNewestIssued(manifest);
            if (_canInstall()) InstallPending();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ProtocolException or SocketException
            || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>서명·제품·버전·신선도가 모두 맞는 매니페스트만. 아니면 null.</summary>
    private UpdateManifest? Accept(byte[] bytes, byte[] signature)
    {
        if (!UpdateManifest.Verify(_trustKey, bytes, signature)
            || UpdateManifest.Decode(bytes) is not { } manifest || manifest.Product != _product
            || UpdateManifest.Normalize(manifest.ParsedVersion) <= UpdateManifest.Normalize(CurrentVersion))
            return null;
        return manifest.CheckFreshness(DateTime.UtcNow, LoadNewestIssued()) == UpdateManifest.Freshness.Ok ? manifest : null;
    }

    /// <summary>받아 둔 업데이트를 다시 확인해 설치한다. 결과는 다음 시작 때 OnStartup이 알린다.</summary>
    private bool InstallPending()
    {
        string[] pending;
        try { pending = Directory.Exists(_dir) ? Directory.GetFiles(_dir, $"{_product}-*.json") : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        foreach (var json in pending)
        {
            var basePath = json[..^".json".Length];
            UpdateManifest? manifest;
            try
            {
                manifest = File.Exists(basePath + ".sig") && File.Exists(basePath + ".zip")
                    ? Accept(File.ReadAllBytes(json), File.ReadAllBytes(basePath + ".sig"))
                    : null;
                if (manifest is not null && !string.Equals(UpdateDownloader.HashFileAsync(basePath + ".zip", default).GetAwaiter().GetResult(),
                        manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    manifest = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { manifest = null; }
            if (manifest is null)
            {
                DeleteFiles(basePath);
                continue;
            }

            var error = _installViaService is not null
                ? _installViaService(basePath + ".zip") is { Length: > 0 } failure ? failure : null
                : InstallHere(basePath + ".zip");
            RecordInstall(manifest.Version, error);
            DeleteFiles(basePath);
            if (error is not null) return false;
            Installed?.Invoke();
            return true;
        }
        return false;
    }

    private string? InstallHere(string zip)
    {
        var staging = Path.Combine(_dir, "staging");
        try
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Extract(zip, staging);
            if (!File.Exists(Path.Combine(staging, ServiceInfo.ExeName)))
                return "업데이트 묶음에 " + ServiceInfo.ExeName + "가 없습니다";
            ReplaceFiles(staging, _programDir);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return "파일을 바꾸지 못했습니다 (" + e.Message + ")";
        }
        finally
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>압축을 푼다. 폴더 밖을 가리키는 항목은 프레임워크가 거부한다.</summary>
    public static void Extract(string zip, string dir) => ZipFile.ExtractToDirectory(zip, dir, overwriteFiles: true);

    /// <summary>
    /// source의 파일로 target의 파일을 바꾼다. 있던 파일은 .old로 옮겨 둔다 — 실행 중인 파일도 이름은 바꿀 수
    /// 있다. 중간에 실패하면 바꾼 것을 되돌리고 예외를 다시 던진다.
    /// </summary>
    public static void ReplaceFiles(string source, string target)
    {
        var moved = new List<(string Backup, string Target)>();
        var created = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    File.Move(destination, destination + BackupSuffix, overwrite: true);
                    moved.Add((destination + BackupSuffix, destination));
                }
                else
                {
                    created.Add(destination);
                }
                File.Copy(file, destination);
            }
        }
        catch
        {
            foreach (var path in created) File.Delete(path);
            foreach (var (backup, destination) in Enumerable.Reverse(moved)) File.Move(backup, destination, overwrite: true);
            throw;
        }
    }

    /// <summary>ReplaceFiles가 남긴 .old 파일을 지운다. 아직 쓰이는 파일은 다음에 지운다.</summary>
    public static void DeleteBackups(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var backup in Directory.EnumerateFiles(dir, "*" + BackupSuffix, SearchOption.AllDirectories))
        {
            try { File.Delete(backup); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private void DeleteOtherVersions(string keep)
    {
        foreach (var file in Directory.GetFiles(_dir, $"{_product}-*"))
            if (!file.StartsWith(keep + ".", StringComparison.Ordinal))
                File.Delete(file);
    }

    private static void DeleteFiles(string basePath)
    {
        foreach (var ext in new[] { ".zip", ".json", ".sig" })
        {
            try { File.Delete(basePath + ext); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private DateTime? LoadNewestIssued()
    {
        try
        {
            return File.Exists(NewestIssuedPath) && DateTime.TryParse(File.ReadAllText(NewestIssuedPath), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var value) ? value : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>본 것 중 가장 새 발급 시각. 미래 시각은 지금으로 줄여 적는다.</summary>
    private void SaveNewestIssued(UpdateManifest manifest)
    {
        if (manifest.IssuedUtc?.ToUniversalTime() is not { } issued) return;
        if (issued > DateTime.UtcNow) issued = DateTime.UtcNow;
        if (LoadNewestIssued() is { } newest && newest.ToUniversalTime() >= issued) return;
        File.WriteAllText(NewestIssuedPath, issued.ToString("O", CultureInfo.InvariantCulture));
    }

    private void RecordInstall(string version, string? error)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllLines(LastInstallPath, [version, error ?? ""]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private string? TakeLastInstall()
    {
        try
        {
            if (!File.Exists(LastInstallPath)) return null;
            var lines = File.ReadAllLines(LastInstallPath);
            File.Delete(LastInstallPath);
            if (lines.Length < 1 || !Version.TryParse(lines[0], out var version)) return null;
            var error = lines.Length > 1 ? lines[1] : "";
            if (error.Length > 0) return "업데이트를 설치하지 못했습니다: " + error;
            return UpdateManifest.Normalize(CurrentVersion) >= UpdateManifest.Normalize(version)
                ? $"새 버전 {UpdateManifest.Describe(version)}(으)로 업데이트했습니다."
                : "업데이트를 설치했지만 새 버전으로 시작하지 못했습니다.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
