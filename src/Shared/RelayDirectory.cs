using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRio.Shared;

/// <summary>
/// 지금 쓸 릴레이 서버를 정한다.
/// 후보는 받은 서버 목록, 사용자가 적은 주소, 기본 서버 순이다.
/// </summary>
public sealed partial class RelayDirectory : IDisposable
{
    private readonly Func<string?> _manualAddress;
    private readonly Func<string?> _loadList;
    private readonly Action<string?> _saveList;
    private readonly byte[] _operatorKey;
    private readonly IReadOnlyList<ServerList.Entry> _defaults;

    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>보조 서버에 있을 때 표준 서버로 돌아갈 수 있는지 다시 보는 주기.</summary>
    public static readonly TimeSpan BackupRecheck = TimeSpan.FromMinutes(5);

    /// <summary>표준 서버 위에서는 이만큼만 다시 본다 — 무턱대고 묻지 않는다.</summary>
    public static readonly TimeSpan NormalRecheck = TimeSpan.FromMinutes(30);

    /// <summary>깨운 뒤 이만큼 기다렸다가 다시 묻는다.</summary>
    public static readonly TimeSpan FailureDebounce = TimeSpan.FromSeconds(2);

    public static readonly TimeSpan MinProbeGap = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private readonly SemaphoreSlim _probeGate = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private string? _current;
    private ServerList? _list;
    private DateTime _lastProbe = DateTime.MinValue;
    private int _failurePending;
    private bool _disposed;

    public RelayDirectory(
        Func<string?> manualAddress,
        Func<string?> loadList,
        Action<string?> saveList,
        byte[]? operatorPublicKey = null,
        IReadOnlyList<ServerList.Entry>? defaults = null)
    {
        _manualAddress = manualAddress;
        _loadList = loadList;
        _saveList = saveList;
        // An empty key disables the stored list. Candidates then come only from the manual address
        // and the defaults.
        _operatorKey = operatorPublicKey ?? OperatorTrust.PublicKeyBytes;
        _defaults = defaults ?? BuildDefaults.Servers;
        if (_operatorKey.Length != 0)
        {
            // 시작할 때 마지막으로 저장된 목록을 쓴다.
            _list = ServerList.FromJson(SafeLoad(), _operatorKey);
        }
    }

    /// <summary>지금 쓸 주소 — 점검 전이면 맨 앞 후보.</summary>
    public string? Current
    {
        // Candidates also takes _lock and calls the manual-address delegate. Monitor locks are
        // re-entrant, so this does not deadlock, but the delegate runs while the lock is held.
        get { lock (_lock) { return _current ?? Candidates().FirstOrDefault(); } }
    }

    /// <summary>후보가 하나라도 있는가.</summary>
    public bool HasAny => Candidates().Any();

    /// <summary>보조 서버에 있는지.</summary>
    public bool OnBackup
    {
        get
        {
            // Current is read outside the lock, so it can change before the site lookup. The
            // answer reflects a moment, not a guarantee.
            var current = Current;
            if (current == null)
            {
                return false;
            }

            var norm = RelayAddress.Normalize(current);
            lock (_lock)
            {
                return (_list?.Servers ?? _defaults).Any(
                    s => s.Site == "backup" && RelayAddress.Normalize(s.Address) == norm);
            }
        }
    }

    /// <summary>사용자에게 보여 줄 서버 이름.</summary>
    public string SiteLabel(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return "중계 서버";
        }

        var norm = RelayAddress.Normalize(address);
        IReadOnlyList<ServerList.Entry> known;
        lock (_lock)
        {
            known = _list?.Servers ?? Array.Empty<ServerList.Entry>();
        }

        // Entries from the received list come before the defaults, so a list entry's site wins
        // when both name the same address.
        var site = known.Concat(_defaults).FirstOrDefault(s => RelayAddress.Normalize(s.Address) == norm)?.Site;
        return site switch
        {
            "main" => "메인 서버",
            "backup" => "보조 서버",
            _ => "중계 서버",
        };
    }

    public string CurrentLabel => SiteLabel(Current);

    /// <summary>받은 목록의 일련번호.</summary>
    public long ListSerial { get { lock (_lock) { return _list?.Serial ?? 0; } } }

    /// <summary>현재 주소가 바뀌었을 때 — 인자는 새 주소.</summary>
    public event Action<string>? CurrentChanged;

    /// <summary>시도해 볼 주소 — 받은 목록이 먼저고, 적힌 주소·기본 값이 뒤를 받친다.</summary>
    public IReadOnlyList<string> Candidates()
    {
        var result = new List<string>();
        var seen = new HashSet<string>();

        void Add(string? address)
        {
            // Blank or unparsable addresses are skipped instead of failing, so one bad entry never
            // hides the remaining candidates.
            if (string.IsNullOrWhiteSpace(address) || !RelayAddress.TryParse(address, out _, out _))
            {
                return;
            }

            // Duplicates are compared in normalised form, but the first spelling seen is kept
            // (trimmed). List order therefore decides which form is returned.
            if (seen.Add(RelayAddress.Normalize(address)))
            {
                result.Add(address.Trim());
            }
        }

        ServerList? list;
        lock (_lock)
        {
            list = _list;
        }

        if (list != null)
        {
            foreach (var address in list.OrderedAddresses)
            {
                Add(address);
            }
        }

        Add(SafeManual());
        foreach (var entry in _defaults)
        {
            Add(entry.Address);
        }

        return result;
    }

    /// <summary>연결이 끊겼다 — 서버를 다시 묻는다.</summary>
    public void ReportFailure()
    {
        // 아직 묻지 않은 실패만 묻는다 — 실패가 이어지는 동안 연달아 깨우지 않는다.
        if (Interlocked.Exchange(ref _failurePending, 1) == 0)
        {
            // The flag is cleared only when ProbeAsync starts. Further failures before then add no
            // extra wake signals.
            TryWake();
        }
    }

    /// <summary>연결 설정에서 주소를 바꿨다 — 다시 묻는다.</summary>
    public void SettingsChanged()
    {
        lock (_lock)
        {
            // Clearing _current makes Current fall back to the first candidate until the next
            // probe picks one.
            _current = null;
        }

        TryWake();
    }

    /// <summary>점검 루프를 깨운다.</summary>
    private void TryWake()
    {
        try
        {
            // The semaphore count is unbounded, so wakes can pile up. The loop consumes one per
            // iteration and debounces each.
            _wake.Release();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or System.Threading.SemaphoreFullException)
        {
            // 앱이 닫히거나 신호가 이미 찼다 — 깨울 사람이 따로 없다.
        }
    }

    /// <summary>후보 주소를 차례로 물어 지금 쓸 서버를 고른다.</summary>
    public async Task<string?> ProbeAsync(CancellationToken ct = default)
    {
        await _probeGate.WaitAsync(ct);
        try
        {
            // The time is stamped before probing, so RunAsync's minimum gap is measured from the
            // start of the last probe.
            _lastProbe = DateTime.UtcNow;
            Interlocked.Exchange(ref _failurePending, 0);
            // The tried set spans both passes, so each normalised address is fetched at most once
            // per probe.
            var tried = new HashSet<string>();
            // 새 목록을 받았으면 한 번 더 돌아 새로 들어온 주소도 시도한다.
            for (var pass = 0; pass < 2; pass++)
            {
                var learned = false;
                foreach (var address in Candidates())
                {
                    if (!tried.Add(RelayAddress.Normalize(address)))
                    {
                        // 이미 물어본 주소는 다시 묻지 않는다.
                        continue;
                    }

                    // A list learned from a server that is itself Standby or Failed is still
                    // accepted.
                    var (result, list) = await ServerList.FetchAsync(address, ProbeTimeout, ct);
                    if (list != null)
                    {
                        learned |= AcceptList(list);
                    }

                    // Every result other than Standby or Failed counts as usable, and the first
                    // such address in candidate order wins.
                    if (result is not (ServerList.ProbeResult.Standby or ServerList.ProbeResult.Failed))
                    {
                        SetCurrent(address);
                        return address;
                    }
                }

                // The second pass runs only if AcceptList reported a change. Otherwise another
                // pass would only retry addresses already tried.
                if (!learned)
                {
                    break;
                }
            }

            // When nothing answers, _current is left as it was, and CurrentChanged does not fire.
            return null;
        }
        finally
        {
            _probeGate.Release();
        }
    }

    private string? SafeManual()
    {
        try
        {
            // Only I/O, access and invalid-operation errors count as "no address". Other
            // exceptions still propagate.
            return _manualAddress();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string? SafeLoad()
    {
        try
        {
            return _loadList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void SetCurrent(string address)
    {
        string? previous;
        lock (_lock)
        {
            previous = _current;
            _current = address;
        }

        // The event fires outside the lock, and only when the normalised address really changes.
        // Setting the same server again is silent.
        if (previous == null || RelayAddress.Normalize(previous) != RelayAddress.Normalize(address))
        {
            CurrentChanged?.Invoke(address);
        }
    }

    /// <summary>지금 주소가 맨 앞 후보인가.</summary>
    private bool IsPrimary()
    {
        var primary = Candidates().FirstOrDefault();
        var current = Current;
        // With no candidates or no current address, this counts as primary, which keeps the loop
        // on the slow 30-minute recheck.
        return primary == null || current == null
            || RelayAddress.Normalize(primary) == RelayAddress.Normalize(current);
    }

    public void Dispose()
    {
        // The flag is set first, then the loop is woken, so it exits at once instead of waiting
        // out its interval. The semaphores are not disposed here.
        _disposed = true;
        TryWake();
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                if (HasAny)
                {
                    // 점검 사이의 최소 간격을 지킨다.
                    var wait = DateTime.UtcNow - _lastProbe;
                    // This keeps probes at least 5 s apart even when wakes arrive back to back.
                    // For example, a wake 1 s after a probe waits another 4 s.
                    if (wait < MinProbeGap)
                    {
                        await Task.Delay(MinProbeGap - wait, ct);
                    }

                    await ProbeAsync(ct);
                }

                // 후보가 없으면 서두르지 않는다.
                var interval = !HasAny || IsPrimary()
                    ? NormalRecheck      // 표준 서버
                    : BackupRecheck;     // 보조 서버 — 표준 서버로 돌아갈 기회를 챙긴다
                // A true result means a wake arrived; a timeout means a scheduled recheck. Only
                // wakes get the 2-second debounce, which lets a burst of failures or settings
                // changes settle first.
                if (await _wake.WaitAsync(interval, ct))
                {
                    await Task.Delay(FailureDebounce, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
