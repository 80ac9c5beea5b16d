/*
 * Wraps an encoded frame in a fixed header holding magic, version, codec, flags and dimensions,
 * and reads such a buffer back. Pack writes header and payload into one new array. TryUnpack
 * checks size, magic, version and declared length, then returns the payload as a slice of the
 * caller's buffer rather than a copy.
 */
namespace DestekV2.Shared.Media;

/// <summary>
/// Media (encoded H.264 or JPEG) packet framing inside DataFrame.Type = Media payload.
/// Layout (little-endian):
///   [u32 magic] [u8 ver] [u8 codec] [u8 flags] [u8 reserved]
///   [u16 width] [u16 height] [u32 payloadLen] [payload...]
/// </summary>
public static class MediaPacket
{
    public const uint Magic = 0x56_44_59_54;
    public const byte Version = 1;

    public const byte CodecH264 = 1;
    public const byte CodecJpeg = 2;

    public const byte FlagKeyframe = 0x01;

    /// <summary>
    /// This sums to 16 bytes, so the payload always starts at offset 16.
    /// </summary>
    public const int HeaderSize = 4 + 1 + 1 + 1 + 1 + 2 + 2 + 4;

    public static byte[] Pack(byte codec, bool keyframe, int width, int height, ReadOnlySpan<byte> payload)
    {
        var buf = new byte[HeaderSize + payload.Length];
        var span = buf.AsSpan();

        BitConverter.TryWriteBytes(span.Slice(0, 4), Magic);
        span[4] = Version;
        span[5] = codec;
        span[6] = keyframe ? FlagKeyframe : (byte)0;
        span[7] = 0;
        // Out-of-range dimensions are clamped rather than rejected: a width of 70000 is stored as
        // 65535, and -5 as 0.
        BitConverter.TryWriteBytes(span.Slice(8, 2), (ushort)Math.Clamp(width, 0, ushort.MaxValue));
        BitConverter.TryWriteBytes(span.Slice(10, 2), (ushort)Math.Clamp(height, 0, ushort.MaxValue));
        BitConverter.TryWriteBytes(span.Slice(12, 4), payload.Length);

        payload.CopyTo(span.Slice(HeaderSize));
        return buf;
    }

    public static bool TryUnpack(ReadOnlySpan<byte> data, out byte codec, out bool keyframe, out int width, out int height, out ReadOnlySpan<byte> payload)
    {
        codec = 0;
        keyframe = false;
        width = height = 0;
        payload = default;

        if (data.Length < HeaderSize) return false;

        var magic = BitConverter.ToUInt32(data);
        if (magic != Magic) return false;

        if (data[4] != Version) return false;
        codec = data[5];
        keyframe = (data[6] & FlagKeyframe) != 0;
        width = BitConverter.ToUInt16(data.Slice(8, 2));
        height = BitConverter.ToUInt16(data.Slice(10, 2));

        int len = BitConverter.ToInt32(data.Slice(12, 4));
        // Bytes after the declared length are ignored. With 20 bytes of data, a length of 4 yields
        // bytes 16 to 19, while a length of 5 fails.
        if (len < 0 || len > data.Length - HeaderSize) return false;

        payload = data.Slice(HeaderSize, len);
        return true;
    }
}
