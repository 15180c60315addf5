/*
 * Records for listing fixed unattended PCs: each entry carries a device's online, busy and session
 * state and derives display text and a connect check from it, and a quota record compares the
 * registered count against a limit where zero or less means unlimited.
 */
namespace ObvaRio.Shared;

/// <summary>고정 PC(무인 장치) 한 대의 목록 항목.</summary>
public sealed record FixedDeviceInfo(byte[] DeviceId, string Name, string MachineName, bool Busy, DateTime OnlineSince)
{
    public bool Online { get; init; } = true;

    public DateTime LastSeen { get; init; }

    public string ClientName { get; init; } = "";

    public string Category { get; init; } = "";

    public int Sessions { get; init; }

    public int MaxSessions { get; init; }

    public int? ChangedBy { get; init; }

    public DateTime? ChangedAt { get; init; }

    /// <summary>
    /// An empty ClientName never counts as a rename, even though it differs from Name.
    /// </summary>
    public bool Renamed => ClientName.Length > 0 && ClientName != Name;

    /// <summary>
    /// A busy device still accepts connections while seats remain, e.g. Sessions 2 and MaxSessions
    /// 3 gives true, but a busy device with MaxSessions 0 is never connectable.
    /// </summary>
    public bool CanConnect => Online && (!Busy || Sessions < MaxSessions);

    public string StateText
    {
        get
        {
            if (!Online)
            {
                return "오프라인";
            }
            if (!Busy)
            {
                return "대기 중";
            }
            if (Sessions <= 0)
            {
                return "지원 중";
            }
            if (MaxSessions <= 0)
            {
                return $"지원 중 · 상담원 {Sessions}명";
            }
            // For example, Sessions 3 and MaxSessions 3 gives "3/3" followed by the full marker.
            return $"지원 중 · 상담원 {Sessions}/{MaxSessions}명" + (Sessions >= MaxSessions ? " (가득 참)" : "");
        }
    }

    /// <summary>
    /// Uppercase hex of the device ID, two characters per byte.
    /// </summary>
    public string Key => Convert.ToHexString(DeviceId);

    public string Registration => FixedDevice.DescribeRegistration(DeviceId);
}

/// <summary>등록된 고정 PC 수와 상한(0 이하면 상한 없음).</summary>
public sealed record FixedDeviceQuota(int Registered, int Limit)
{
    public bool HasLimit => Limit > 0;

    /// <summary>
    /// When Limit is zero or less, Full is always false, whatever the registered count.
    /// </summary>
    public bool Full => HasLimit && Registered >= Limit;

    public string Text => HasLimit ? $"고정 PC {Registered} / {Limit}대" : $"고정 PC {Registered}대";
}
