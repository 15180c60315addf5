/*
 * Message records for a remote screen session: stream settings, frames, agent details, restart
 * notices, mouse input, pen strokes and monitor choice. Each record's Encode chains PayloadWriter
 * calls to build a payload, and its static Decode reads the same fields in the same order through
 * PayloadReader. Changing one side's field order or widths without the other breaks every message
 * of that type. Decode checks ranges and raises ProtocolException for out-of-range values, and
 * most Decode methods call End once every field is read.
 */
namespace ObvaRio.Shared;

/// <summary>스트리밍 시작 요청 (관리자 → 에이전트)</summary>
public sealed record StartStreamMessage(int Fps, int Quality)
{
    /// <summary>
    /// Values are clamped before narrowing to a byte, so an Fps of 60 goes out as 30 and a Quality
    /// of 5 goes out as 10.
    /// </summary>
    public byte[] Encode() => new PayloadWriter().U8((byte)Math.Clamp(Fps, 1, 30)).U8((byte)Math.Clamp(Quality, 10, 95)).ToArray();

    public static StartStreamMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        // C# evaluates arguments left to right, so the first byte becomes Fps and the second
        // Quality. Clamping again here keeps decoded values in the same ranges as Encode.
        var m = new StartStreamMessage(Math.Clamp((int)r.U8(), 1, 30), Math.Clamp((int)r.U8(), 10, 95));
        r.End();
        return m;
    }
};

/// <summary>한 프레임 (에이전트 → 관리자). JPEG가 페이로드 끝까지 이어진다.</summary>
public sealed record FrameMessage(int Width, int Height, ArraySegment<byte> Jpeg)
{
    public byte[] Encode()
    {
        var w = new PayloadWriter().I32(Width).I32(Height);
        // The JPEG carries no length prefix, which is why Decode takes everything after the two
        // sizes as the image.
        w.Bytes(Jpeg);
        return w.ToArray();
    }

    public static FrameMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var width = r.I32();
        var height = r.I32();
        // Width and height must each lie in 1..16384, so a frame of 0 by 600 is refused.
        if (width is <= 0 or > 16384 || height is <= 0 or > 16384) throw new ProtocolException("화면 크기가 잘못되었습니다");
        var jpeg = r.Rest();
        // A JPEG stream starts with the marker bytes FF D8. Fewer than 4 bytes, or any other
        // start, is refused.
        if (jpeg.Count < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new ProtocolException("JPEG 형식이 아닙니다");
        return new FrameMessage(width, height, jpeg);
    }
};

/// <summary>제어 허용 여부 안내 (에이전트 → 관리자)</summary>
public sealed record ControlStateMessage(bool Allowed)
{
    public byte[] Encode() => new PayloadWriter().Bool(Allowed).ToArray();

    public static ControlStateMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var m = new ControlStateMessage(r.Bool());
        r.End();
        return m;
    }
};

/// <summary>상담원 정보 안내 (에이전트 → 관리자). 화면 창 제목에 표시하려고 보낸다</summary>
public sealed record AgentInfoMessage(byte AgentNumber, string Name)
{
    /// <summary>상담원 번호를 모를 때 쓰는 값</summary>
    public const byte Unknown = 255;

    /// <summary>상담원 이름의 최대 길이</summary>
    public const int MaxNameLength = 40;

    /// <summary>제목에 넣을 이름. "이름(01)", 이름이 없으면 "상담원 01"</summary>
    public string Label => Name.Length > 0 ? AgentNumber > 99 ? Name : $"{Name}({AgentNumber:D2})" : AgentNumber > 99 ? "상담원" : $"상담원 {AgentNumber:D2}";

    /// <summary>
    /// Encode and Decode pass the same MaxNameLength, so both sides apply one name limit.
    /// </summary>
    public byte[] Encode() => new PayloadWriter().U8(AgentNumber).String(Name, MaxNameLength).ToArray();

    public static AgentInfoMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var m = new AgentInfoMessage(r.U8(), r.String(MaxNameLength));
        r.End();
        // Numbers 0..99 pass, and so does Unknown (255). For example, 120 throws.
        if (m.AgentNumber > 99 && m.AgentNumber != Unknown) throw new ProtocolException("상담원 번호가 잘못되었습니다");
        return m;
    }
};

/// <summary>RemoteViewer 다시 시작 안내. 0 = 곧 시작해요, 1 = 취소, 2 = 다시 시작에 실패했어요</summary>
public sealed record RestartNoticeMessage(byte Status)
{
    public const byte Starting = 0;
    public const byte Canceled = 1;
    public const byte Failed = 2;

    public byte[] Encode() => new PayloadWriter().U8(Status).ToArray();

    public static RestartNoticeMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var m = new RestartNoticeMessage(r.U8());
        r.End();
        // Only Starting, Canceled and Failed (0..2) are accepted, so a status of 3 throws.
        if (m.Status > Failed) throw new ProtocolException("다시 시작 응답이 잘못되었습니다");
        return m;
    }
};

/// <summary>마우스 이동 (관리자 → 에이전트). 화면 영역 안의 좌표이며 0..65535로 정규화한다</summary>
public sealed record MouseMoveMessage(ushort X, ushort Y)
{
    public byte[] Encode() => new PayloadWriter().U16(X).U16(Y).ToArray();

    public static MouseMoveMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        // X is read before Y, matching the order Encode writes them.
        var m = new MouseMoveMessage(r.U16(), r.U16());
        r.End();
        return m;
    }
};

/// <summary>마우스 버튼 누름/뗌 (관리자 → 에이전트)</summary>
public sealed record MouseButtonMessage(MouseButtonKind Button, bool Down, ushort X, ushort Y)
{
    public byte[] Encode() => new PayloadWriter().U8((byte)Button).Bool(Down).U16(X).U16(Y).ToArray();

    public static MouseButtonMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var byteButton = r.U8();
        // The button byte is checked against the enum before the rest is read, so an unknown
        // button fails at once.
        if (!Enum.IsDefined((MouseButtonKind)byteButton)) throw new ProtocolException("알 수 없는 마우스 버튼");
        var m = new MouseButtonMessage((MouseButtonKind)byteButton, r.Bool(), r.U16(), r.U16());
        r.End();
        return m;
    }
};

/// <summary>마우스 휠 (관리자 → 에이전트)</summary>
public sealed record MouseWheelMessage(short Delta, bool Horizontal)
{
    public byte[] Encode() => new PayloadWriter().I16(Delta).Bool(Horizontal).ToArray();

    public static MouseWheelMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var m = new MouseWheelMessage(r.I16(), r.Bool());
        r.End();
        return m;
    }
};

/// <summary>화면 펜 한 토막 (관리자 → 에이전트). 좌표는 화면 영역 안에서 0..65535로 정규화한다. 0 = 빨강, 1 = 파랑</summary>
public sealed record DrawStrokeMessage(byte Color, bool NewStroke, IReadOnlyList<(ushort X, ushort Y)> Points)
{
    /// <summary>한 메시지의 점 수 상한. 1 + 1 + 2 + 256 x 4 = 1028바이트</summary>
    public const int MaxPoints = 256;

    public byte[] Encode()
    {
        // The count is written as a U16 right after the flags, and Decode uses it to know how many
        // X,Y pairs follow. With at most 256 points, a message stays within 1028 bytes.
        if (Points.Count is 0 or > MaxPoints) throw new ProtocolException("그림 점 수가 잘못되었습니다");
        var w = new PayloadWriter().U8(Color).Bool(NewStroke).U16((ushort)Points.Count);
        foreach (var (x, y) in Points) w.U16(x).U16(y);
        return w.ToArray();
    }

    public static DrawStrokeMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var color = r.U8();
        var newStroke = r.Bool();
        var count = r.U16();
        // An empty stroke is refused too: the overlay cannot draw a line through no points.
        if (count is 0 or > MaxPoints) throw new ProtocolException("그림 점 수가 잘못되었습니다");
        var points = new (ushort X, ushort Y)[count];
        // Each point is read as X then Y, matching the tuple order written by Encode.
        for (var i = 0; i < count; i++) points[i] = (r.U16(), r.U16());
        r.End();
        return new DrawStrokeMessage(color, newStroke, points);
    }
};

/// <summary>모니터 목록 (에이전트 → 관리자). 개수, 고른 모니터(255 = 전체), 5칸의 (x, y, 너비, 높이). 늘 82바이트</summary>
public sealed record MonitorListMessage(int Selected, IReadOnlyList<(int X, int Y, int Width, int Height)> Monitors)
{
    public const int MaxMonitors = 5;
    public const byte All = 255;

    public byte[] Encode()
    {
        if (Monitors.Count > MaxMonitors) throw new ProtocolException("모니터가 너무 많습니다");
        // A negative Selected is sent as All (255), the code for every monitor.
        var w = new PayloadWriter().U8((byte)Monitors.Count).U8(Selected < 0 ? All : (byte)Selected);
        // All five slots are always written, with unused ones filled by zero tuples, so the
        // payload is a fixed 2 + 5 x 16 = 82 bytes.
        for (var i = 0; i < MaxMonitors; i++)
        {
            var (x, y, width, height) = i < Monitors.Count ? Monitors[i] : default;
            w.I32(x).I32(y).I32(width).I32(height);
        }
        return w.ToArray();
    }

    public static MonitorListMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var count = r.U8();
        var selected = r.U8();
        // A selected index must be All or below the count. With 2 monitors, index 2 throws.
        if (count > MaxMonitors || (selected != All && selected >= count)) throw new ProtocolException("모니터 목록이 잘못되었습니다");
        var monitors = new (int, int, int, int)[MaxMonitors];
        // Padding slots are read too, so End sees the whole fixed layout. The slice below then
        // keeps only the first count entries.
        for (var i = 0; i < MaxMonitors; i++) monitors[i] = (r.I32(), r.I32(), r.I32(), r.I32());
        r.End();
        return new MonitorListMessage(selected == All ? -1 : selected, monitors[..count]);
    }
};

/// <summary>모니터 고르기 (관리자 → 에이전트). 255 = 전체</summary>
public sealed record SelectMonitorMessage(int Index)
{
    /// <summary>
    /// Index -1 (all monitors) is sent as 255, matching the encoding used by MonitorListMessage.
    /// </summary>
    public byte[] Encode() => new PayloadWriter().U8(Index < 0 ? MonitorListMessage.All : (byte)Index).ToArray();

    public static SelectMonitorMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var index = r.U8();
        r.End();
        // Only 0..4 or 255 pass, and 255 is turned back into -1.
        if (index >= MonitorListMessage.MaxMonitors && index != MonitorListMessage.All) throw new ProtocolException("모니터 번호가 잘못되었습니다");
        return new SelectMonitorMessage(index == MonitorListMessage.All ? -1 : index);
    }
};
