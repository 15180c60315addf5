/*
 * Encodes and decodes message bodies as a flat little-endian byte sequence. PayloadWriter appends
 * fields to a growing buffer and returns itself so calls can be chained. PayloadReader walks a
 * byte array with a single cursor, so fields must be read back in the same order and types they
 * were written. Strings carry a u16 byte-count prefix, and the non-raw string methods pass text
 * through TextSafety.Clean on both sides. Short, overlong or malformed input is reported as
 * ProtocolException.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace ObvaRio.Shared;

/// <summary>
/// Little-endian 직렬화. 길이 접두사는 모두 u16.
/// 문자열은 바이트 한도와 문자 한도를 함께 적용한다.
/// </summary>
public sealed class PayloadWriter
{
    private readonly ArrayBufferWriter<byte> _buffer = new();

    /// <summary>
    /// GetSpan(1) guarantees room for at least one byte, and Advance commits it so the next field
    /// lands right after it.
    /// </summary>
    public PayloadWriter U8(byte v) { _buffer.GetSpan(1)[0] = v; _buffer.Advance(1); return this; }
    public PayloadWriter Bool(bool v) => U8(v ? (byte)1 : (byte)0);

    public PayloadWriter U16(ushort v)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.GetSpan(2), v);
        _buffer.Advance(2);
        return this;
    }

    public PayloadWriter I16(short v)
    {
        BinaryPrimitives.WriteInt16LittleEndian(_buffer.GetSpan(2), v);
        _buffer.Advance(2);
        return this;
    }

    public PayloadWriter I32(int v)
    {
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.GetSpan(4), v);
        _buffer.Advance(4);
        return this;
    }

    public PayloadWriter U32(uint v)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.GetSpan(4), v);
        _buffer.Advance(4);
        return this;
    }

    public PayloadWriter I64(long v)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_buffer.GetSpan(8), v);
        _buffer.Advance(8);
        return this;
    }

    public PayloadWriter Bytes(ReadOnlySpan<byte> v)
    {
        _buffer.Write(v);
        return this;
    }

    /// <summary>길이 접두사만 붙이고 정제하지 않는다.</summary>
    public PayloadWriter RawString(string v, int maxBytes)
    {
        // The limit counts encoded UTF-8 bytes, not characters: with maxBytes 4, "한글" encodes to 6
        // bytes and throws.
        var bytes = Encoding.UTF8.GetBytes(v);
        if (bytes.Length > maxBytes)
        {
            throw new ProtocolException("문자열이 너무 깁니다");
        }

        return U16((ushort)bytes.Length).Bytes(bytes);
    }

    /// <summary>정제한 뒤 최대 maxChars 문자만 쓴다.</summary>
    public PayloadWriter String(string v, int maxChars)
    {
        // Cleaning caps the text at maxChars UTF-16 units and removes surrogates, so each kept
        // unit encodes to at most 3 bytes.
        var cleaned = TextSafety.Clean(v, maxChars);
        var bytes = Encoding.UTF8.GetBytes(cleaned);
        return U16((ushort)bytes.Length).Bytes(bytes);
    }

    /// <summary>
    /// Copies the bytes written so far without clearing the writer, so later writes keep extending
    /// the same buffer.
    /// </summary>
    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();
}

/// <summary>전부 경계 검사를 한다 — 잘못된 입력은 프로토콜 오류로만 드러난다.</summary>
public sealed class PayloadReader
{
    private readonly byte[] _data;
    private int _pos;

    public PayloadReader(byte[] data) => _data = data;

    private ReadOnlySpan<byte> Take(int count)
    {
        // Comparing the remaining bytes with count avoids computing _pos + count. With 10 bytes
        // and _pos 8, 2 bytes remain, so Take(4) throws and the cursor does not move.
        if (count < 0 || _data.Length - _pos < count)
        {
            throw new ProtocolException("메시지 내용이 짧습니다");
        }

        // The span views _data directly, and Bytes copies it with ToArray.
        var span = _data.AsSpan(_pos, count);
        _pos += count;
        return span;
    }

    public bool AtEnd => _pos == _data.Length;
    public byte U8() => Take(1)[0];
    public bool Bool() => U8() != 0;
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public byte[] Bytes(int count) => Take(count).ToArray();

    public string String(int maxChars)
    {
        var length = U16();
        // Allows up to 4 UTF-8 bytes per character, so maxChars 64 accepts at most 256 bytes;
        // Clean then applies the character limit.
        if (length > maxChars * 4)
        {
            throw new ProtocolException("문자열이 너무 깁니다");
        }

        string text;
        try
        {
            // Strict decoding turns malformed UTF-8 into ProtocolException instead of substituting
            // replacement characters.
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            text = utf8.GetString(Take(length));
        }
        catch (DecoderFallbackException)
        {
            throw new ProtocolException("잘못된 문자열");
        }

        return TextSafety.Clean(text, maxChars);
    }

    /// <summary>정제하지 않는다.</summary>
    public string RawString(int maxBytes)
    {
        var length = U16();
        if (length > maxBytes)
        {
            throw new ProtocolException("문자열이 너무 깁니다");
        }

        try
        {
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            return utf8.GetString(Take(length));
        }
        catch (DecoderFallbackException)
        {
            throw new ProtocolException("잘못된 문자열");
        }
    }

    /// <summary>나머지 전부 — 복사하지 않는다.</summary>
    public ArraySegment<byte> Rest()
    {
        // The segment shares _data with the reader. Moving the cursor to the end makes a later
        // End() pass and makes further reads throw.
        var segment = new ArraySegment<byte>(_data, _pos, _data.Length - _pos);
        _pos = _data.Length;
        return segment;
    }

    /// <summary>메시지에 정의되지 않은 끝부분이 남아 있으면 거부한다.</summary>
    public void End()
    {
        // Call this after the last field so that trailing bytes are rejected rather than ignored.
        if (_pos != _data.Length)
        {
            throw new ProtocolException("메시지 내용이 깁니다");
        }
    }
}
