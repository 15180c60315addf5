using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObvaRio.Client.Platform;
using ObvaRio.Common;
using ObvaRio.Shared;

namespace ObvaRio.Client.Network;

/// <summary>Self-relaunch after the helper's own "Restart now" action: the new process resumes the last
/// control session instead of idling. The relaunch runs through the logon task when it is registered,
/// otherwise through a one-shot HKCU RunOnce entry. The pending state is DPAPI-protected and short-lived;
/// expiry and tampering fail closed (the next normal launch re-registers as usual).</summary>
internal static class RestartResume
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio");
    static readonly string FilePath = Path.Combine(Dir, "restart_resume.json");
    static readonly byte[] Entropy = "TELBENEX-PCH-v1/restart-resume"u8.ToArray();
    const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    const string RunOnceValue = "ObvaRioResume";
    /// <summary>Launch-intent sentinel (NEVER a session secret): the relaunch's RunOnce line carries this
    /// argument.</summary>
    public const string AfterRestartArg = "--after-restart";

    public sealed record State(string Host, int Port, string RoomId, byte[] CertificateHash, byte[] Secret,
        bool ControlAllowed, int Version, DateTime ExpiresUtc);

    internal sealed class Stored
    {
        /// <summary>New builds write the relay-only endpoint here and NEVER the plaintext host/port. Old states
        /// still carry Host/Port, so both forms are readable during an upgrade boundary.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Host { get; set; }
        /// <summary>
        /// Omitted when 0, so new files carry neither Host nor Port.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Port { get; set; }
        public string RelayProtected { get; set; } = "";
        public string RoomId { get; set; }
        public string CertificateHash { get; set; } = "";
        public string ProtectedSecret { get; set; } = "";
        public bool ControlAllowed { get; set; }
        public int Version { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    public static bool Save(State state)
    {
        try
        {
            var stored = new Stored
            {
                // DPAPI-sealed relay endpoint: the saved file must never hold the plaintext relay address.
                // A seal failure is reported to Save's catch, which removes whatever this run already wrote.
                RelayProtected = RelaySecret.ProtectEndpoint(state.Host, state.Port) ?? throw new CryptographicException("연결 주소를 암호화하지 못했습니다."),
                RoomId = state.RoomId,
                CertificateHash = Convert.ToBase64String(state.CertificateHash),
                ProtectedSecret = Convert.ToBase64String(ProtectedData.Protect(state.Secret, Entropy, DataProtectionScope.CurrentUser)),
                ControlAllowed = state.ControlAllowed,
                Version = state.Version,
                ExpiresUtc = state.ExpiresUtc,
            };
            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored));
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the previous complete file or the new one, never a half-written JSON document.
            File.Move(tmp, FilePath, overwrite: true);

            // Logon trigger when the task is registered; otherwise HKCU RunOnce relaunches this executable directly.
            if (AutoStart.TaskRegistered) return true;
            using var run = Registry.CurrentUser.CreateSubKey(RunOnceKey);
            // The executable path is quoted so a path containing spaces still parses as one
            // argument.
            run.SetValue(RunOnceValue, $"\"{Environment.ProcessPath}\" {AfterRestartArg}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or System.Security.SecurityException)
        {
            // Removes both the file and the RunOnce value, so a partly completed save leaves
            // nothing behind that a later start could consume.
            Delete();
            return false;
        }
    }

    /// <summary>Consume (one-shot) the pending resume state if it is present and not expired. The file is
    /// deleted either way so a stale state can never resurrect a session later.</summary>
    public static State? Take()
    {
        Stored? stored = null;
        try
        {
            if (File.Exists(FilePath)) stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        finally
        {
            // Delete runs before any validation, so a read that throws or a file that fails the
            // checks below is still gone and cannot be retried on a later start.
            Delete(); // consumed on ALL paths: expired, tampered, or valid — replay is impossible
        }

        // The window check rejects both an expired state and one whose expiry lies further ahead
        // than the grace period allows, so a saved file with a far-future ExpiresUtc cannot keep a
        // session resumable indefinitely.
        if (stored is null || DateTime.UtcNow >= stored.ExpiresUtc || stored.ExpiresUtc > DateTime.UtcNow + Protocol.RestartGrace)
            return null;
        if (!TryReadEndpoint(stored, out var host, out var port)) return null;

        try
        {
            var cert = Convert.FromBase64String(stored.CertificateHash);
            var secret = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedSecret), Entropy, DataProtectionScope.CurrentUser);
            // Both values must be exactly 32 bytes; any other length, including an empty string
            // that decodes to zero bytes, is treated as tampering and yields null.
            if (cert.Length != 32 || secret.Length != 32) return null;
            return new State(host, port, stored.RoomId, cert, secret, stored.ControlAllowed,
                Math.Clamp(stored.Version, 5, 9), stored.ExpiresUtc);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Read the relay endpoint from whichever form the saved state carries: the current DPAPI-sealed
    /// address (nothing plaintext on disk) or a pre-upgrade plaintext Host/Port, so the self-restart survives
    /// an upgrade across the seal-format boundary.</summary>
    internal static bool TryReadEndpoint(Stored s, out string host, out int port)
    {
        // An empty RelayProtected marks a pre-upgrade file, and only then are the plaintext Host
        // and Port read.
        if (s.RelayProtected.Length > 0)
        {
            if (!RelaySecret.TryUnprotectEndpoint(s.RelayProtected, out host, out port)) return false;
        }
        else
        {
            host = s.Host ?? "";
            port = s.Port;
        }
        // Both forms must yield a non-empty host and a port from 1 to 65535; port 0, which a
        // legacy file without Port deserializes to, fails here.
        return host.Length > 0 && port is > 0 and <= 65535;
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunOnceKey, writable: true);
            // Passing false means a value that is already gone does not throw.
            run?.DeleteValue(RunOnceValue, false); // usually already consumed if the relaunch happened
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { /* best effort */ }
    }
}
