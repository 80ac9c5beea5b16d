/*
 * Exercises the binary media packet format. Pack writes a fixed-size header of codec, key-frame
 * flag, width, height and payload length ahead of the payload. TryUnpack reads that header back
 * and answers false rather than throwing on malformed input. The tests poke the header at fixed
 * byte offsets, so they also pin down its layout.
 */
using DestekV2.Shared.Media;

namespace DestekV2.Tests;

public class MediaPacketTests
{
    [Fact]
    public void Pack_then_TryUnpack_round_trips_header_and_payload()
    {
        var payload = new byte[] { 1, 2, 3, 4, 5 };
        var packet = MediaPacket.Pack(MediaPacket.CodecJpeg, true, 1920, 1080, payload);

        Assert.Equal(MediaPacket.HeaderSize + payload.Length, packet.Length);
        Assert.True(MediaPacket.TryUnpack(packet, out var codec, out var key, out var w, out var h, out var body));
        Assert.Equal(MediaPacket.CodecJpeg, codec);
        Assert.True(key);
        Assert.Equal((1920, 1080), (w, h));
        Assert.Equal(payload, body.ToArray());
    }

    [Fact]
    public void Pack_clamps_sizes_to_u16_and_TryUnpack_ignores_trailing_bytes_and_unknown_flags()
    {
        // 70000 is above the 16-bit maximum and comes back as 65535, and -5 comes back as 0.
        var packet = MediaPacket.Pack(MediaPacket.CodecH264, false, 70000, -5, new byte[] { 9 });
        Assert.True(MediaPacket.TryUnpack(packet, out _, out var key, out var w, out var h, out _));
        Assert.False(key);
        Assert.Equal((65535, 0), (w, h));

        var longer = packet.Concat(new byte[] { 7, 7 }).ToArray();
        // Byte 6 is overwritten with only its high bit set. Unpacking still succeeds and reports
        // no key frame, and the two trailing bytes stay out of the body because the length field
        // decides the payload size.
        longer[6] = 0x80;
        Assert.True(MediaPacket.TryUnpack(longer, out _, out key, out _, out _, out var body));
        Assert.False(key);
        Assert.Equal(new byte[] { 9 }, body.ToArray());
    }

    [Fact]
    public void TryUnpack_rejects_short_buffers_wrong_magic_wrong_version_and_bad_lengths()
    {
        var good = MediaPacket.Pack(MediaPacket.CodecJpeg, true, 10, 10, new byte[] { 1, 2, 3 });

        Assert.False(MediaPacket.TryUnpack(good.AsSpan(0, MediaPacket.HeaderSize - 1), out _, out _, out _, out _, out _));
        Assert.False(Unpacks(good, b => b[0] ^= 0xFF));
        Assert.False(Unpacks(good, b => b[4] = MediaPacket.Version + 1));
        // Bytes 12 to 15 hold the payload length, written here in the machine's byte order. A
        // value of 4 claims more than the 3 bytes present, -1 is negative, and a value near
        // int.MaxValue is rejected too.
        Assert.False(Unpacks(good, b => BitConverter.TryWriteBytes(b.AsSpan(12, 4), 4)));
        Assert.False(Unpacks(good, b => BitConverter.TryWriteBytes(b.AsSpan(12, 4), -1)));
        Assert.False(Unpacks(good, b => BitConverter.TryWriteBytes(b.AsSpan(12, 4), int.MaxValue - 8)));
    }

    private static bool Unpacks(byte[] packet, Action<byte[]> corrupt)
    {
        // Each case corrupts its own copy, so the good packet stays intact for the next case.
        var copy = (byte[])packet.Clone();
        corrupt(copy);
        return MediaPacket.TryUnpack(copy, out _, out _, out _, out _, out _);
    }
}
