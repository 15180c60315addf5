namespace ObvaRio.Shared;

/// <summary>
/// 업데이트 서명을 검증하는 공개키다.
/// </summary>
public static class UpdateTrust
{
    public const string PublicKey = "";

    /// <summary>
    /// An empty or non-Base64 key yields an empty array, which switches the update feature off
    /// through Enabled.
    /// </summary>
    public static byte[] PublicKeyBytes { get { var buffer = new byte[PublicKey.Length]; return Convert.TryFromBase64String(PublicKey, buffer, out var written) ? buffer[..written] : []; } }
    public static bool Enabled => PublicKeyBytes.Length > 0; // 키가 비어 있으면 업데이트 기능 자체를 끈다.
}
