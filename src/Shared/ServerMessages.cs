/*
 * Server-to-client handshake replies, each a record that writes its fields in a fixed order with
 * PayloadWriter and reads them back in that same order with PayloadReader. Decode reads fixed-size
 * fields and calls reader.End() before returning the record.
 */
namespace ObvaRio.Shared;

/// <summary>
/// 자가 등록 완료
/// </summary>
/// <param name="DeviceId">이 PC의 식별자(16바이트)</param>
/// <param name="Ticket">식별자의 티켓(64바이트)</param>
public sealed record DeviceRegisteredMessage(byte[] DeviceId, byte[] Ticket)
{
    public byte[] Encode()
    {
        // No length prefixes are written, so DeviceId must be 16 bytes and Ticket 64 for the
        // receiver's Decode to split them correctly.
        return new PayloadWriter()
            .Bytes(DeviceId)
            .Bytes(Ticket)
            .ToArray();
    }

    public static DeviceRegisteredMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        // Arguments are evaluated left to right, so the first 16 bytes become DeviceId and the
        // next 64 become Ticket.
        var message = new DeviceRegisteredMessage(reader.Bytes(16), reader.Bytes(64));
        reader.End();
        return message;
    }
}

/// <summary>재연결에 쓸 비밀</summary>
/// <param name="Secret">재연결 비밀 32바이트</param>
public sealed record ResumeGrantMessage(byte[] Secret)
{
    public byte[] Encode()
    {
        return new PayloadWriter().Bytes(Secret).ToArray();
    }

    public static ResumeGrantMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var message = new ResumeGrantMessage(reader.Bytes(32));
        reader.End();
        return message;
    }
}

/// <summary>서버 챌린지</summary>
/// <param name="ServerNonce">서버 무작위 32바이트</param>
public sealed record ChallengeMessage(byte[] ServerNonce)
{
    public byte[] Encode()
    {
        return new PayloadWriter().Bytes(ServerNonce).ToArray();
    }

    public static ChallengeMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        // This layout is identical to ResumeGrantMessage's, so the two payloads cannot be told
        // apart by content alone.
        var message = new ChallengeMessage(reader.Bytes(32));
        reader.End();
        return message;
    }
}

/// <summary>
/// 핸드셰이크 결과
/// </summary>
/// <param name="ServerProof">서버 증명(클라이언트가 검증) — 인증 성공일 때만 의미가 있다</param>
public sealed record AuthResultMessage(AuthStatus Status, byte[] ServerProof)
{
    /// <summary>인증 실패 결과를 만든다. 증명칸은 0으로 채운다</summary>
    public static AuthResultMessage Fail(AuthStatus status)
    {
        // Keeping the proof field on failures gives every result the same layout: one status byte,
        // then 32 proof bytes.
        return new AuthResultMessage(status, new byte[32]);
    }

    public byte[] Encode()
    {
        return new PayloadWriter()
            .U8((byte)Status)
            .Bytes(ServerProof)
            .ToArray();
    }

    public static AuthResultMessage Decode(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var raw = reader.U8();
        // Rejecting unknown values here means any decoded Status is a member defined in
        // AuthStatus.
        if (!Enum.IsDefined(typeof(AuthStatus), (AuthStatus)raw))
        {
            throw new ProtocolException("알 수 없는 인증 결과");
        }

        var message = new AuthResultMessage((AuthStatus)raw, reader.Bytes(32));
        reader.End();
        return message;
    }
}
