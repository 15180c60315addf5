namespace ObvaRio.Shared;

/// <summary>
/// 클라이언트가 처음 보내는 인사.
/// </summary>
/// <param name="Version">클라이언트의 프로토콜 버전</param>
/// <param name="ClientNonce">챌린지에 쓸 무작위 32바이트</param>
/// <param name="MachineName">PC 이름</param>
/// <param name="UserName">로그인 이름</param>
/// <param name="ResumeId">16바이트면 재연결 식별자, 비우면 첫 연결</param>
public sealed record HelloMessage(
    int Version,
    byte[] ClientNonce,
    string MachineName,
    string UserName,
    byte[] ResumeId)
{
    /// <summary>자가 등록 PC의 식별자. 재연결 식별자와 함께 올 수 없다</summary>
    public byte[] DeviceId { get; init; } = [];

    /// <summary>첫 연결이면 false, 재연결이면 true</summary>
    public bool IsResume => ResumeId.Length != 0;

    /// <summary>자가 등록 PC의 연결인지</summary>
    public bool IsDevice => DeviceId.Length != 0;

    /// <summary>
    /// Field order must match Decode exactly. The resume and device blocks go last, each behind its
    /// own length byte, so older readers that stop after UserName still line up.
    /// </summary>
    public byte[] Encode()
    {
        return new PayloadWriter()
            .I32(Version)
            .Bytes(ClientNonce)
            .String(MachineName, 64)
            .String(UserName, 64)
            .U8((byte)ResumeId.Length)
            .Bytes(ResumeId)
            .U8((byte)DeviceId.Length)
            .Bytes(DeviceId)
            .ToArray();
    }

    /// <summary>
    /// Rejects a payload that sets both ResumeId and DeviceId, and any identifier length other than
    /// 0 or 16. Trailing bytes after the device block are refused by End.
    /// </summary>
    public static HelloMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var version = reader.I32();
        var nonce = reader.Bytes(32);
        var machine = reader.String(64);
        var user = reader.String(64);
        // 구버전 페이로드에는 ResumeId 길이 바이트가 없다
        var resumeLength = reader.AtEnd ? 0 : reader.U8();
        if (resumeLength is not (0 or 16))
        {
            throw new ProtocolException("재연결 번호가 잘못되었습니다");
        }

        var resumeId = reader.Bytes(resumeLength);
        // 자가 등록 바이트는 이보다 더 끝에 붙는다
        var deviceLength = reader.AtEnd ? 0 : reader.U8();
        // A hello is either a resume or a device connection, never both. Length 16 with length 16
        // fails here.
        if (deviceLength is not (0 or 16) || (deviceLength != 0 && resumeLength != 0))
        {
            throw new ProtocolException("PC 번호가 잘못되었습니다");
        }

        // Bytes(0) is expected to yield an empty array, which keeps IsDevice false for plain
        // hellos.
        var hello = new HelloMessage(version, nonce, machine, user, resumeId) { DeviceId = reader.Bytes(deviceLength) };
        reader.End();
        return hello;
    }
}

/// <summary>
/// 자가 등록 PC의 인증. 공개키, 티켓, 챌린지 서명
/// </summary>
/// <param name="PublicKey">PC 공개키</param>
/// <param name="Ticket">인증 티켓(64바이트)</param>
/// <param name="Signature">챌린지 서명(64바이트)</param>
public sealed record DeviceAuthMessage(byte[] PublicKey, byte[] Ticket, byte[] Signature)
{
    /// <summary>
    /// The key is length-prefixed because its size varies. Ticket and Signature have no prefix and
    /// rely on the reader taking exactly 64 bytes each.
    /// </summary>
    public byte[] Encode()
    {
        return new PayloadWriter()
            .U16((ushort)PublicKey.Length)
            .Bytes(PublicKey)
            .Bytes(Ticket)
            .Bytes(Signature)
            .ToArray();
    }

    public static DeviceAuthMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var length = reader.U16();
        // Accepts 1 to 256 bytes, so a zero-length key or an oversized prefix such as 300 fails
        // before any key bytes are read.
        if (length is > 256 or 0)
        {
            throw new ProtocolException("PC 공개 키가 잘못되었습니다");
        }

        // Arguments are evaluated left to right, so the key is read before the ticket and the
        // signature.
        var message = new DeviceAuthMessage(reader.Bytes(length), reader.Bytes(64), reader.Bytes(64));
        reader.End();
        return message;
    }
}

/// <summary>
/// 자가 등록 요청
/// </summary>
/// <param name="Name">등록할 PC 이름</param>
/// <param name="PublicKey">PC 공개키</param>
public sealed record DeviceRegisterMessage(string Name, byte[] PublicKey)
{
    public byte[] Encode()
    {
        // The name is written with the same limit of 40 that Decode reads with. Changing one side
        // alone breaks parsing.
        return new PayloadWriter()
            .String(Name, 40)
            .U16((ushort)PublicKey.Length)
            .Bytes(PublicKey)
            .ToArray();
    }

    public static DeviceRegisterMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var name = reader.String(40);
        var length = reader.U16();
        if (length is > 256 or 0)
        {
            throw new ProtocolException("PC 공개 키가 잘못되었습니다");
        }

        var message = new DeviceRegisterMessage(name, reader.Bytes(length));
        reader.End();
        return message;
    }
}

/// <summary>챌린지에 대한 클라이언트 증명</summary>
/// <param name="Proof">증명 32바이트</param>
public sealed record AuthMessage(byte[] Proof)
{
    public byte[] Encode()
    {
        return new PayloadWriter().Bytes(Proof).ToArray();
    }

    public static AuthMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var message = new AuthMessage(reader.Bytes(32));
        reader.End();
        return message;
    }
}
