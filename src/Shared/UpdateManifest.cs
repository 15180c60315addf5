/*
 * Builds, parses and authenticates update manifests. Encode writes the record as UTF-8 JSON, and
 * Decode parses it back, returning null instead of throwing for a bad product, version, size, hash
 * or inconsistent timestamps. Sign and Verify both work on the fixed label followed by the
 * manifest bytes, so the signer and the verifier must use exactly the same encoded bytes.
 * CheckFreshness then compares the issue and expiry times against the current clock and the newest
 * issue time already accepted. Normalize and Describe format version numbers for display.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 업데이트 매니페스트: 제품, 버전, 크기, 설치 파일의 SHA-256 과 선택적 발급·만료 시각.
///
/// 서명은 ECDSA P-256/SHA-256 으로 하고, IEEE P1363 고정폭 이어붙이기(r‖s, 64바이트) 형식을 쓴다.
/// 서명 대상은 고정 레이블 뒤에 매니페스트 바이트를 이어붙인 값이다.
/// </summary>
public sealed record UpdateManifest(
    string Product,
    string Version,
    long Size,
    string Sha256,
    DateTime? IssuedUtc = null,
    DateTime? ExpiresUtc = null)
{
    public const int DefaultValidDays = 90;

    /// <summary>발급 시각이 현재보다 앞서도 받아들이는 시계 오차(1일).</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromDays(1);

    /// <summary>파서가 받아들이는 매니페스트 바이트 수 상한.</summary>
    public const int MaxManifestBytes = 4096;

    /// <summary>매니페스트가 선언할 수 있는 배포 파일 크기 상한(1 GiB).</summary>
    public const long MaxPackageBytes = 1024L * 1024 * 1024;

    public const string ProductAdmin = "admin";
    public const string ProductClient = "client";
    public const string ProductMacClient = "macclient";

    private static readonly byte[] SignatureLabel =
        System.Text.Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/update");

    public enum Freshness
    {
        Ok = 0,
        Expired = 1,
        Older = 2,
        OldFormat = 3,
        Future = 4,
    }

    /// <summary>
    /// JsonIgnore keeps this out of Encode output, and Parse throws on a malformed string, but
    /// manifests returned by Decode have already passed TryParse.
    /// </summary>
    [JsonIgnore]
    public System.Version ParsedVersion => System.Version.Parse(Version);

    public byte[] Encode()
    {
        return JsonSerializer.SerializeToUtf8Bytes(this);
    }

    public static UpdateManifest? Decode(ReadOnlySpan<byte> json)
    {
        // Empty input and input over 4096 bytes are rejected before any JSON parsing.
        if (json.Length > MaxManifestBytes || json.Length == 0)
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            // Sha256 must be exactly 64 hex characters (a 32-byte digest). IssuedUtc and
            // ExpiresUtc must either both be present or both be absent.
            if (manifest is null
                || manifest.Product is not (ProductAdmin or ProductClient or ProductMacClient)
                || !System.Version.TryParse(manifest.Version, out _)
                || manifest.Size <= 0 || manifest.Size > MaxPackageBytes
                || manifest.Sha256 is not { Length: 64 }
                || !manifest.Sha256.All(Win7Compat.IsAsciiHexDigit)
                || manifest.IssuedUtc.HasValue != manifest.ExpiresUtc.HasValue)
            {
                return null;
            }
            // The previous check guarantees IssuedUtc is present here. An expiry equal to the
            // issue time is rejected.
            if (manifest.ExpiresUtc is { } expires
                && expires.ToUniversalTime() <= manifest.IssuedUtc!.Value.ToUniversalTime())
            {
                return null;
            }
            return manifest;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>발급·만료 시각으로 매니페스트의 신선도를 판정한다. 시각이 없는 과거 형식은
    /// 이미 시각 있는 매니페스트를 본 적이 있으면 OldFormat 이다.</summary>
    public Freshness CheckFreshness(DateTime nowUtc, DateTime? newestIssuedUtc)
    {
        if (IssuedUtc is not { } issued || ExpiresUtc is not { } expires)
        {
            // Untimed manifests are accepted only until a timestamped one has been seen.
            return newestIssuedUtc.HasValue ? Freshness.OldFormat : Freshness.Ok;
        }

        var now = nowUtc.ToUniversalTime();
        var issuedAt = issued.ToUniversalTime();
        // With now at day 10 00:00, an issue time of day 11 00:00 passes, while day 11 00:01 is
        // Future. Future is checked before Expired, and Expired before Older.
        if (issuedAt > now + MaxClockSkew)
        {
            return Freshness.Future;
        }
        if (expires.ToUniversalTime() <= now)
        {
            return Freshness.Expired;
        }
        // An issue time equal to the newest one seen is still Ok; only a strictly earlier one is
        // Older.
        if (newestIssuedUtc is { } newest && issuedAt < newest.ToUniversalTime())
        {
            return Freshness.Older;
        }
        return Freshness.Ok;
    }

    public static byte[] Sign(ECDsa key, ReadOnlySpan<byte> manifest)
    {
        return key.SignData(Labeled(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static bool Verify(byte[] publicKeySpki, ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature)
    {
        // A P-256 signature in P1363 form is a 32-byte r followed by a 32-byte s, so any other
        // length fails before the key is imported.
        if (publicKeySpki.Length == 0 || signature.Length != 64)
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            return ecdsa.VerifyData(Labeled(manifest), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static byte[] Labeled(ReadOnlySpan<byte> manifest)
    {
        // The buffer holds the label bytes, then the manifest bytes, and next tracks the write
        // offset.
        var result = new byte[SignatureLabel.Length + manifest.Length];
        var next = 0;
        SignatureLabel.CopyTo(result.AsSpan(next, SignatureLabel.Length));
        next += SignatureLabel.Length;
        manifest.CopyTo(result.AsSpan(next, manifest.Length));
        next += manifest.Length;
        return result;
    }

    /// <summary>빠진 빌드·리비전 번호(-1)를 0 으로 채운다.</summary>
    public static System.Version Normalize(System.Version v) => new(
        v.Major,
        v.Minor,
        Math.Max(v.Build, 0),
        Math.Max(v.Revision, 0));

    /// <summary>리비전이 없으면 세 자리(빠진 빌드 번호는 0), 있으면 네 자리로 표시한다.</summary>
    public static string Describe(System.Version v)
    {
        return v.Revision <= 0 ? Normalize(v).ToString(3) : v.ToString(4);
    }
}
