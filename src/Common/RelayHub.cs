using ObvaRio.Shared;

namespace ObvaRio.Common;

/// <summary>받은 서버 목록을 %LocalAppData%\ObvaRio 아래 파일에 두는 RelayDirectory를 만든다.</summary>
internal static class RelayHub
{
    /// <param name="fileName">목록 파일 이름(예: servers_client.dat).</param>
    /// <param name="manualAddress">사용자가 적은 중계 서버 주소.</param>
    /// <param name="operatorPublicKey">목록을 검증할 운영사 키. null이면 OperatorTrust.</param>
    public static RelayDirectory Create(string fileName, Func<string?> manualAddress, byte[]? operatorPublicKey)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio", fileName);
        return new RelayDirectory(
            manualAddress,
            () => File.Exists(path) ? File.ReadAllText(path) : null,
            list =>
            {
                if (list is null)
                {
                    File.Delete(path);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, list);
            },
            operatorPublicKey);
    }
}
