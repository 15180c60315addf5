using System.Text;
using ObvaRio.Client.Service;

namespace ObvaRio.Tests.Client;

public class ServiceInfoTests
{
    [Fact]
    public void PipeStrings_RoundTrip_AndOversizeOrTruncatedInputIsRefused()
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            ServiceInfo.WriteString(writer, "--background 한글");
        var bytes = stream.ToArray();

        Assert.Equal("--background 한글", ServiceInfo.ReadString(new BinaryReader(new MemoryStream(bytes)), 64));
        // A limit smaller than the written string is refused as invalid data, not truncated.
        Assert.Throws<InvalidDataException>(() => ServiceInfo.ReadString(new BinaryReader(new MemoryStream(bytes)), 5));
        // Four bytes only, so the oversized length must be refused before any string data is read.
        Assert.Throws<InvalidDataException>(() => ServiceInfo.ReadString(new BinaryReader(new MemoryStream([255, 255, 255, 255])), 64));
        // Input cut short in the data or in the prefix ends the stream rather than returning a
        // partial string.
        Assert.Throws<EndOfStreamException>(() => ServiceInfo.ReadString(new BinaryReader(new MemoryStream(bytes[..^2])), 64));
        Assert.Throws<EndOfStreamException>(() => ServiceInfo.ReadString(new BinaryReader(new MemoryStream(bytes[..3])), 64));
    }
}
