using System.Buffers.Binary;
using System.Text;

namespace HamlogEx.Digital;

/// <summary>
/// Sequential reader over a WSJT-X message body.
/// WSJT-X uses Qt's <c>QDataStream</c> (big-endian) for UDP messages — not protobuf.
/// See <see href="https://sourceforge.net/p/wsjt/wsjtx/ci/master/tree/Network/NetworkMessage.hpp"/>.
/// </summary>
public sealed class QtDataReader(byte[] data, int offset = 0)
{
    private int _pos = offset;
    private readonly byte[] _data = data;

    /// <summary>True when every byte has been consumed.</summary>
    public bool AtEnd => _pos >= _data.Length;

    /// <summary>Bytes not yet read.</summary>
    public int Remaining => _data.Length - _pos;

    private ReadOnlySpan<byte> Take(int n)
    {
        // Reading past the end throws EndOfStreamException and leaves the position unchanged.
        if (_pos + n > _data.Length) throw new EndOfStreamException();
        // The span points into the caller's array; nothing is copied.
        var span = _data.AsSpan(_pos, n);
        _pos += n;
        return span;
    }

    /// <summary>Single octet.</summary>
    public byte ReadByte() => Take(1)[0];
    /// <summary>Qt boolean octet (non-zero = true).</summary>
    public bool ReadBool() => ReadByte() != 0;
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    public long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    /// <summary>
    /// The double is read as the bit pattern of a big-endian Int64.
    /// </summary>
    public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());

    /// <summary>
    /// Qt <c>QByteArray</c> holding UTF-8 text: UInt32 octet length
    /// (0xFFFFFFFF = null, read as an empty string) followed by the UTF-8 bytes.
    /// </summary>
    public string ReadUtf8()
    {
        var len = ReadUInt32();
        // A null array and an empty array both read as an empty string.
        return len is uint.MaxValue ? string.Empty : Encoding.UTF8.GetString(Take((int)len));
    }

    /// <summary>
    /// Qt <c>QDateTime</c> as streamed by WSJT-X: julian day (Int64) + ms since midnight (UInt32) + time-spec byte,
    /// then a timezone offset (Int32, seconds) only when the spec is <c>OffsetFromUTC</c> (2).
    /// Returns UTC; null when the bits do not form a valid date/time.
    /// </summary>
    public DateTime? ReadDateTime()
    {
        var julian = ReadInt64();
        var msec = ReadUInt32();
        var spec = ReadByte();
        var offset = 0;
        // The offset field exists only for spec 2. With spec 3, the zone data that follows is not
        // parsed, so reading cannot continue.
        if (spec == 2) offset = ReadInt32();
        else if (spec == 3) throw new NotSupportedException("QDateTime with time zone is not supported.");

        // This range keeps the date inside DateTime's range (years 1 through 9999). msec must be
        // under one day (86,400,000).
        if (julian < 1721426L || julian > 5373484L || msec >= 86_400_000u) return null;
        // 2440588 is the julian day of the Unix epoch, so julian 2440589 is the next day.
        var local = DateTime.UnixEpoch.AddDays(julian - 2440588L).AddMilliseconds(msec);
        // The outer SpecifyKind marks every branch as Utc.
        return DateTime.SpecifyKind(spec switch
        {
            1 => local,                                    // UTC
            2 => local.AddSeconds(-offset),                // OffsetFromUTC
            _ => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime(),
        }, DateTimeKind.Utc);
    }

    /// <summary>QTime as milliseconds since midnight; a null time (0xFFFFFFFF) reads as zero.</summary>
    public TimeSpan ReadTime()
    {
        var ms = ReadUInt32();
        return ms == uint.MaxValue ? TimeSpan.Zero : TimeSpan.FromMilliseconds(ms);
    }
}

/// <summary>Writer matching Qt's QDataStream layout used by WSJT-X.</summary>
public sealed class QtDataWriter
{
    private readonly MemoryStream _ms = new();

    /// <summary>Return the accumulated bytes.</summary>
    public byte[] ToArray() => _ms.ToArray();

    public QtDataWriter WriteByte(byte v) { _ms.WriteByte(v); return this; }
    public QtDataWriter WriteBool(bool v) => WriteByte(v ? (byte)1 : (byte)0);
    public QtDataWriter WriteUInt16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _ms.Write(b); return this; }
    public QtDataWriter WriteUInt32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _ms.Write(b); return this; }
    public QtDataWriter WriteInt32(int v) => WriteUInt32(unchecked((uint)v));
    public QtDataWriter WriteUInt64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); _ms.Write(b); return this; }
    public QtDataWriter WriteInt64(long v) => WriteUInt64(unchecked((ulong)v));
    public QtDataWriter WriteDouble(double v) => WriteInt64(BitConverter.DoubleToInt64Bits(v));

    /// <summary>Qt <c>QByteArray</c> shape (UInt32 length + bytes); WriteUtf8(null) = length 0xFFFFFFFF.</summary>
    public QtDataWriter WriteUtf8(string? s)
    {
        // Null writes 0xFFFFFFFF and "" writes length 0; ReadUtf8 reads both back as an empty
        // string.
        if (s is null) return WriteUInt32(uint.MaxValue);
        var bytes = Encoding.UTF8.GetBytes(s);
        WriteUInt32((uint)bytes.Length);
        _ms.Write(bytes);
        return this;
    }

    /// <summary>Qt <c>QTime</c> encoding: UInt32 milliseconds since midnight.</summary>
    public QtDataWriter WriteTime(TimeSpan t) => WriteUInt32((uint)t.TotalMilliseconds);

    /// <summary>Qt QDateTime shape (julian day + ms + UTC flag); caller supplies UTC.</summary>
    public QtDataWriter WriteDateTimeUtc(DateTime utc)
    {
        // Only the date part and whole milliseconds are written. Kind is not checked, so a non-UTC
        // value is written as if it were UTC.
        var julian = (long)(utc.Date - DateTime.UnixEpoch).TotalDays + 2440588L;
        WriteInt64(julian);
        WriteUInt32((uint)utc.TimeOfDay.TotalMilliseconds);
        return WriteByte(1); // UTC time-spec (Qt::UTC = 1)
    }

    /// <summary>Qt <c>QColor</c> encoding: spec byte, then alpha, R, G, B and padding as UInt16.</summary>
    public QtDataWriter WriteColor(byte? r, byte? g, byte? b)
    {
        if (r is null || g is null || b is null)
        {
            WriteByte(0);                       // QColor::Invalid
            // An invalid colour still writes all five UInt16 fields, so the encoding is 11 bytes
            // either way.
            return WriteUInt16(0).WriteUInt16(0).WriteUInt16(0).WriteUInt16(0).WriteUInt16(0); // alpha, R, G, B, pad
        }
        WriteByte(1);                           // QColor::Rgb
        WriteUInt16(0xFFFF);                    // alpha (opaque)
        // Multiplying by 257 spreads 0–255 over 0–65535: 255 gives 65535 and 128 gives 32896.
        WriteUInt16((ushort)(r.Value * 257)); WriteUInt16((ushort)(g.Value * 257)); WriteUInt16((ushort)(b.Value * 257));
        return WriteUInt16(0);
    }
}
