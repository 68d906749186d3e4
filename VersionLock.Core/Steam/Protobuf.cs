/*
 * Decodes a protobuf wire-format buffer into a flat list of field entries, with no schema. Read
 * splits each key into a field number and a wire type, then picks how to read the value. Numeric
 * values land in Varint, and length-delimited payloads become Bytes slices of the same memory, so
 * a nested message can be fed back to Read. ReadVarint and Need share the caller's position, and
 * every read is bounds-checked first, so bad input throws InvalidDataException.
 */
namespace VersionLock.Core.Steam;

internal static class Protobuf
{
    /// <summary>
    /// Varint holds varint, fixed64 and fixed32 values and is zero for length-delimited fields;
    /// Bytes is empty except for those.
    /// </summary>
    internal readonly record struct FieldValue(int Field, ulong Varint, ReadOnlyMemory<byte> Bytes);

    public static List<FieldValue> Read(ReadOnlyMemory<byte> buf)
    {
        var values = new List<FieldValue>();
        var span = buf.Span;
        var pos = 0;
        while (pos < span.Length)
        {
            var key = ReadVarint(span, ref pos);
            // For example, key 0x12 (18) gives field 2 and wire type 2.
            var field = (int)(key >> 3);
            var wire = (int)(key & 7);
            switch (wire)
            {
                case 0:
                    values.Add(new FieldValue(field, ReadVarint(span, ref pos), default));
                    break;
                case 1:
                    Need(span, pos, 8);
                    values.Add(new FieldValue(field, BitConverter.ToUInt64(span.Slice(pos, 8)), default));
                    pos += 8;
                    break;
                case 2:
                    // The checked cast throws OverflowException for a length above int.MaxValue
                    // rather than letting it turn negative.
                    var length = checked((int)ReadVarint(span, ref pos));
                    Need(span, pos, length);
                    values.Add(new FieldValue(field, 0, buf.Slice(pos, length)));
                    pos += length;
                    break;
                case 5:
                    Need(span, pos, 4);
                    values.Add(new FieldValue(field, BitConverter.ToUInt32(span.Slice(pos, 4)), default));
                    pos += 4;
                    break;
                default:
                    throw new InvalidDataException($"Unsupported protobuf wire type {wire} at {pos}");
            }
        }

        return values;
    }

    private static ulong ReadVarint(ReadOnlySpan<byte> span, ref int pos)
    {
        var result = 0UL;
        for (var shift = 0; shift <= 63; shift += 7)
        {
            Need(span, pos, 1);
            var b = span[pos++];
            // Seven bits at a time, low group first: bytes 0xAC 0x02 give 0x2C | (2 << 7) = 300.
            result |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
                return result;
        }

        // Reached when ten bytes in a row all have the continuation bit set.
        throw new InvalidDataException("Varint too long");
    }

    private static void Need(ReadOnlySpan<byte> span, int pos, int count)
    {
        if (count < 0 || count > span.Length - pos)
            throw new InvalidDataException("Protobuf data ends early");
    }
}
