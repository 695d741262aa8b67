/*
 * Builds and parses the binary frames exchanged with the terminal page: one opcode byte, a
 * four-byte big-endian session id, then the payload. The same helpers encode and decode the
 * fixed-size payloads for acknowledgements, resizes and font size steps, and each reader returns
 * false on a wrong length instead of throwing.
 */
using System;
using System.Buffers.Binary;
using CalraVo.Client.Ssh;
using CalraVo.Client.Terminal;

namespace CalraVo.Client.Terminal;

public static class TerminalFrame {
    public const int HeaderLength = 5;

    public static int Write(Span<byte> destination, byte opcode, uint sessionId, ReadOnlySpan<byte> payload) {
        var length = HeaderLength + payload.Length;
        // Returns the number of bytes written; for example, a 3-byte payload needs and returns 8.
        if (destination.Length < length) throw new ArgumentException($"Need {length} bytes for the frame, got {destination.Length}.", nameof(destination));
        destination[0] = opcode;
        BinaryPrimitives.WriteUInt32BigEndian(destination[1..], sessionId);
        payload.CopyTo(destination[HeaderLength..]);
        return length;
    }

    public static byte[] Create(byte opcode, uint sessionId, ReadOnlySpan<byte> payload = default) {
        var result = new byte[HeaderLength + payload.Length];
        Write(result, opcode, sessionId, payload);
        return result;
    }

    public static bool TryRead(ReadOnlySpan<byte> frame, out byte opcode, out uint sessionId, out ReadOnlySpan<byte> payload) {
        opcode = 0;
        sessionId = 0;
        payload = default;
        // A frame of exactly five bytes is valid and yields an empty payload.
        if (frame.Length < HeaderLength) return false;
        opcode = frame[0];
        sessionId = BinaryPrimitives.ReadUInt32BigEndian(frame[1..]);
        payload = frame[HeaderLength..];
        return true;
    }

    public static bool TryReadAcknowledgement(ReadOnlySpan<byte> payload, out uint rendered) {
        rendered = 0;
        if (payload.Length != sizeof(uint)) return false;
        rendered = BinaryPrimitives.ReadUInt32BigEndian(payload);
        return true;
    }

    public static bool TryReadResize(ReadOnlySpan<byte> payload, out TerminalSize size) {
        size = default;
        // Needs exactly eight bytes, read in the same order CreateResizePayload writes them.
        if (payload.Length != sizeof(ushort) * 4) return false;
        size = new TerminalSize(
            BinaryPrimitives.ReadUInt16BigEndian(payload),
            BinaryPrimitives.ReadUInt16BigEndian(payload[2..]),
            BinaryPrimitives.ReadUInt16BigEndian(payload[4..]),
            BinaryPrimitives.ReadUInt16BigEndian(payload[6..]));
        return true;
    }

    public static byte[] CreateResizePayload(TerminalSize size) {
        var payload = new byte[sizeof(ushort) * 4];
        BinaryPrimitives.WriteUInt16BigEndian(payload, size.Columns);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), size.Rows);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(4), size.PixelWidth);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(6), size.PixelHeight);
        return payload;
    }

    public static bool TryReadFontSizeStep(ReadOnlySpan<byte> payload, out int step) {
        step = 0;
        if (payload.Length != 1) return false;
        // The byte is read as signed, so 0xFF gives -1 and the range is -128 to 127.
        step = unchecked((sbyte)payload[0]);
        return true;
    }

    public static byte[] CreateFontSizeStepPayload(int step) =>
        [(byte)unchecked((sbyte)Math.Clamp(step, sbyte.MinValue, sbyte.MaxValue))];

    /// <summary>
    /// One unsigned byte clamped to 1..255, so 0 is sent as 1 and 300 as 255.
    /// </summary>
    public static byte[] CreateFontSizePayload(int pixels) => [(byte)Math.Clamp(pixels, 1, 255)];

    public static byte[] CreateAcknowledgementPayload(uint rendered) {
        var payload = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(payload, rendered);
        return payload;
    }
}
