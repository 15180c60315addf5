namespace ObvaRio.Shared;

/// <summary>
/// 운영사 신원 공개키(SubjectPublicKeyInfo, Base64). 중계 서버 신분·회사 확인·서버 목록을 검증한다.
/// </summary>
public static class OperatorTrust
{
    public const string PublicKey = "";

    /// <summary>
    /// As with UpdateTrust, an empty or non-Base64 key yields an empty array, which switches off
    /// the features that need it; callers that take a key parameter still work.
    /// </summary>
    public static byte[] PublicKeyBytes { get { var buffer = new byte[PublicKey.Length]; return Convert.TryFromBase64String(PublicKey, buffer, out var written) ? buffer[..written] : []; } }
    public static bool Enabled => PublicKeyBytes.Length > 0;
}
