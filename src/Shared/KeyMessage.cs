using System.Runtime.Versioning;

namespace ObvaRio.Shared;

/// <summary>
/// 가상 키 입력(누름/뗌).
/// </summary>
/// <param name="VirtualKey">Windows 가상 키 코드</param>
/// <param name="Down">true=누름, false=뗌</param>
/// <param name="Extended">확장 키 여부(화살표, delete 등)</param>
public sealed record KeyMessage(ushort VirtualKey, bool Down, bool Extended)
{
    public byte[] Encode()
        => new PayloadWriter().U16(VirtualKey).Bool(Down).Bool(Extended).ToArray();

    /// <summary>
    /// The fields must be read in the same order that Encode writes them. For a key press that is
    /// the key code, then the down flag, then the extended flag.
    /// </summary>
    public static KeyMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var msg = new KeyMessage(r.U16(), r.Bool(), r.Bool());
        // Calling End rejects any trailing bytes, so a payload with extra data is treated as
        // malformed rather than silently accepted.
        r.End();
        if (msg.VirtualKey is 0 or > 0xFE)
        {
            // VirtualKey는 1~0xFE 범위여야 한다.
            throw new ProtocolException("잘못된 키 코드");
        }
        return msg;
    }
}
