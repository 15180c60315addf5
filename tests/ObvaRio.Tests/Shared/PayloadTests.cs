using System.Text;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class PayloadTests
{
    [Fact]
    public void Reader_RefusesShortTrailingOversizedAndInvalidInput()
    {
        // The control character does not come back: the string reads as "안녕".
        var data = new PayloadWriter().U16(7).I64(-5).String("안녕\u0007", 10).RawString("raw", 3).ToArray();
        var r = new PayloadReader(data);
        Assert.Equal(7, r.U16());
        Assert.Equal(-5, r.I64());
        Assert.Equal("안녕", r.String(10));
        Assert.Equal("raw", r.RawString(3));
        Assert.True(r.AtEnd);
        // Reading past the end throws instead of returning zero.
        Assert.Throws<ProtocolException>(() => r.U8());

        // Three bytes cannot supply a four-byte U32, and a negative length is refused.
        Assert.Throws<ProtocolException>(() => new PayloadReader([1, 0, 0]).U32());
        Assert.Throws<ProtocolException>(() => new PayloadReader([1]).Bytes(-1));
        var trailing = new PayloadReader([1, 2]);
        trailing.U8();
        // End throws while unread bytes remain.
        Assert.Throws<ProtocolException>(trailing.End);
        // Length limits are also checked when reading: 4 characters against a limit of 3, 9
        // against 2.
        Assert.Throws<ProtocolException>(() => new PayloadReader(new PayloadWriter().RawString("abcd", 4).ToArray()).RawString(3));
        Assert.Throws<ProtocolException>(() => new PayloadReader(new PayloadWriter().RawString("abcdefghi", 9).ToArray()).String(2));
        // Length prefix 2, then C3 28, which is not valid UTF-8.
        Assert.Throws<ProtocolException>(() => new PayloadReader([2, 0, 0xC3, 0x28]).String(5));
        // The writer enforces its limit as well.
        Assert.Throws<ProtocolException>(() => new PayloadWriter().RawString("한글", 5));
    }

    [Fact]
    public void Hello_KeepsOldPayloadsReadable_AndRefusesResumeWithDevice()
    {
        var hello = new HelloMessage(9, new byte[32], "PC", "kim", new byte[16]);
        var back = HelloMessage.Decode(hello.Encode());
        Assert.True(back.IsResume);
        Assert.False(back.IsDevice);

        // A version-5 hello ends after the user name and must still decode, as a non-resume hello.
        var old = new PayloadWriter().I32(5).Bytes(new byte[32]).String("PC", 64).String("kim", 64).ToArray();
        Assert.False(HelloMessage.Decode(old).IsResume);
        // A resume id and a device id together are refused.
        var both = (hello with { DeviceId = new byte[16] }).Encode();
        Assert.Throws<ProtocolException>(() => HelloMessage.Decode(both));
        // An 8-byte id is refused; the 16-byte form above is accepted.
        var badLength = new PayloadWriter().I32(5).Bytes(new byte[32]).String("", 64).String("", 64).U8(8).Bytes(new byte[8]).ToArray();
        Assert.Throws<ProtocolException>(() => HelloMessage.Decode(badLength));
    }

    [Fact]
    public void MessageDecoders_RefuseValuesOutsideTheirBounds()
    {
        // Width 0 is refused, and so is a PNG signature (89 50); only data starting FF D8 is taken
        // as a frame.
        Assert.Throws<ProtocolException>(() => FrameMessage.Decode(new PayloadWriter().I32(0).I32(10).Bytes([0xFF, 0xD8, 0, 0]).ToArray()));
        Assert.Throws<ProtocolException>(() => FrameMessage.Decode(new PayloadWriter().I32(10).I32(10).Bytes([0x89, 0x50, 0, 0]).ToArray()));
        Assert.Equal(10, FrameMessage.Decode(new PayloadWriter().I32(10).I32(20).Bytes([0xFF, 0xD8, 0, 0]).ToArray()).Width);
        // 100 does not fit two agent digits; Unknown decodes to the generic label.
        Assert.Throws<ProtocolException>(() => AgentInfoMessage.Decode(new AgentInfoMessage(100, "").Encode()));
        Assert.Equal("상담원", AgentInfoMessage.Decode(new AgentInfoMessage(AgentInfoMessage.Unknown, "").Encode()).Label);
        // Name, then the agent number padded to two digits: 3 and "김" give "김(03)".
        Assert.Equal("김(03)", new AgentInfoMessage(3, "김").Label);
        Assert.Throws<ProtocolException>(() => RestartNoticeMessage.Decode([3]));
        Assert.Throws<ProtocolException>(() => MouseButtonMessage.Decode([9, 1, 0, 0, 0, 0]));
        Assert.Throws<ProtocolException>(() => KeyMessage.Decode(new KeyMessage(0, true, false).Encode()));
        // 4294967297 is 2^32 + 1, one past the range of a 32-bit unsigned size.
        Assert.Throws<ProtocolException>(() => FileOfferMessage.Decode(new FileOfferMessage(1, 4294967297L, "a").Encode()));
        Assert.Throws<ProtocolException>(() => AuthResultMessage.Decode([99, .. new byte[32]]));
        Assert.Equal(AuthStatus.ServerBusy, AuthResultMessage.Decode(AuthResultMessage.Fail(AuthStatus.ServerBusy).Encode()).Status);
        Assert.Throws<ProtocolException>(() => DeviceAuthMessage.Decode(new DeviceAuthMessage([], new byte[64], new byte[64]).Encode()));
        Assert.Throws<ProtocolException>(() => DeviceRegisterMessage.Decode(new DeviceRegisterMessage("PC", new byte[257]).Encode()));
        // Out-of-range values are clamped, not refused: 200 becomes 30 and 1 becomes 10.
        Assert.Equal(new StartStreamMessage(30, 10), StartStreamMessage.Decode([200, 1]));
        Assert.Throws<ProtocolException>(() => FileEndMessage.Decode(new byte[35]));
    }

    [Fact]
    public void DrawStroke_RoundTrips_AndRefusesEmptyOrOverlongStrokes()
    {
        var stroke = new DrawStrokeMessage(1, true, [(0, 65535), (100, 200)]);
        var back = DrawStrokeMessage.Decode(stroke.Encode());
        Assert.Equal(1, back.Color);
        Assert.True(back.NewStroke);
        Assert.Equal(stroke.Points, back.Points);

        // 256 points is the largest stroke: its encoding fills the type's maximum payload exactly,
        // and a count of 257 is refused.
        var full = new DrawStrokeMessage(0, false, Enumerable.Repeat(((ushort)1, (ushort)2), 256).ToArray()).Encode();
        Assert.Equal(Protocol.MaxPayloadLength(MessageType.DrawStroke), full.Length);
        Assert.Throws<ProtocolException>(() => DrawStrokeMessage.Decode([0, 0, 0, 0]));
        Assert.Throws<ProtocolException>(() => DrawStrokeMessage.Decode(new PayloadWriter().U8(0).Bool(false).U16(257).ToArray()));
        // A single trailing byte is enough to refuse the payload.
        Assert.Throws<ProtocolException>(() => DrawStrokeMessage.Decode([.. stroke.Encode(), 0]));
        Assert.Throws<ProtocolException>(() => new DrawStrokeMessage(0, false, []).Encode());
    }

    [Fact]
    public void BrowseResponse_RoundTrips_AndRefusesTooManyEntriesOrNegativeSizes()
    {
        var message = new BrowseResponseMessage("C:\\폴더", false, true, "오류", [new("a.txt", false, 12), new("b", true, 0)]);
        var back = BrowseResponseMessage.Decode(message.Encode());
        Assert.Equal(message.Path, back.Path);
        Assert.True(back.Truncated);
        Assert.Equal("오류", back.Error);
        Assert.Equal(message.Entries, back.Entries);

        // 4001 entries is over the limit, for decoding here and for encoding below.
        var tooMany = new PayloadWriter().RawString("", 10).Bool(true).Bool(false).String("", 10).U16(4001).ToArray();
        Assert.Throws<ProtocolException>(() => BrowseResponseMessage.Decode(tooMany));
        var negative = new PayloadWriter().RawString("", 10).Bool(true).Bool(false).String("", 10).U16(1)
            .RawString("x", 10).Bool(false).I64(-1).ToArray();
        Assert.Throws<ProtocolException>(() => BrowseResponseMessage.Decode(negative));
        // A payload one byte over MaxBrowsePayload is refused by its length alone.
        Assert.Throws<ProtocolException>(() => BrowseResponseMessage.Decode(new byte[Protocol.MaxBrowsePayload + 1]));
        Assert.Throws<ProtocolException>(() => new BrowseResponseMessage("", true, false, "",
            Enumerable.Repeat(new BrowseEntry("x", false, 0), 4001).ToArray()).Encode());
    }

    [Fact]
    public void MonitorMessages_AreFixedSize_AndRefuseASelectionOutsideTheList()
    {
        // A negative origin is valid: the second monitor lies left of the first.
        var list = new MonitorListMessage(1, [(0, 0, 1920, 1080), (-1280, 0, 1280, 1024)]);
        var bytes = list.Encode();
        // Encoding always fills the maximum length, so two monitors are padded to the full size.
        Assert.Equal(Protocol.MaxPayloadLength(MessageType.MonitorList), bytes.Length);
        Assert.Equal(list.Monitors, MonitorListMessage.Decode(bytes).Monitors);
        bytes[1] = 2;
        Assert.Throws<ProtocolException>(() => MonitorListMessage.Decode(bytes));
        Assert.Equal(-1, MonitorListMessage.Decode(new MonitorListMessage(-1, []).Encode()).Selected);
        // Byte 255 maps to index -1, the same value a list with no selection carries.
        Assert.Equal(-1, SelectMonitorMessage.Decode([255]).Index);
        Assert.Throws<ProtocolException>(() => SelectMonitorMessage.Decode([5]));
    }

    [Fact]
    public void MaxPayloadLength_KnowsEveryMessageType_AndRefusesUnknownOnes()
    {
        foreach (var type in Enum.GetValues<MessageType>())
            Assert.True(Protocol.MaxPayloadLength(type) >= 0, type.ToString());
        // 0 is not a message type, and -1 marks an unknown one.
        Assert.Equal(-1, Protocol.MaxPayloadLength((MessageType)0));
        Assert.Equal(8, Protocol.PreviousVersion(9));
        // 3 yields MinVersion rather than 2.
        Assert.Equal(Protocol.MinVersion, Protocol.PreviousVersion(3));
    }
}
