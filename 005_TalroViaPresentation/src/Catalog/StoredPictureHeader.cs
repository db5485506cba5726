/*
 * Reads a PNG's or JPEG's pixel size from its header bytes without decoding, returning false when
 * neither format is recognised or a dimension isn't positive.
 */
using System;

namespace TalroVia.Presentation.Catalog;

public static class StoredPictureHeader
{
    public static bool TryReadSize(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = height = 0;
        // Checks the start of the PNG signature plus an IHDR chunk type at bytes 12 to 15; width
        // and height follow as big-endian 32-bit values.
        if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
            bytes[12] == 0x49 && bytes[13] == 0x48 && bytes[14] == 0x44 && bytes[15] == 0x52)
        {
            width = ReadInt32BigEndian(bytes[16..]);
            height = ReadInt32BigEndian(bytes[20..]);
            return width > 0 && height > 0;
        }
        return bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8 && TryReadJpeg(bytes, out width, out height);
    }

    private static bool TryReadJpeg(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = height = 0;
        var offset = 2;
        while (offset + 4 <= bytes.Length)
        {
            if (bytes[offset] != 0xFF) return false;
            var marker = bytes[offset + 1];
            // Fill bytes are skipped, and RSTn, SOI and TEM have no length field, so only the
            // marker is stepped over.
            if (marker == 0xFF) { offset++; continue; }
            if (marker is >= 0xD0 and <= 0xD8 or 0x01) { offset += 2; continue; }
            var segmentLength = (bytes[offset + 2] << 8) | bytes[offset + 3];
            // Start-of-frame markers are C0 to CF apart from C4, C8 and CC; height precedes width
            // after the length and precision bytes.
            var startOfFrame = marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC;
            if (startOfFrame)
            {
                if (offset + 9 > bytes.Length) return false;
                height = (bytes[offset + 5] << 8) | bytes[offset + 6];
                width = (bytes[offset + 7] << 8) | bytes[offset + 8];
                return width > 0 && height > 0;
            }
            // Reaching start-of-scan means no frame header came first, and a length under 2 would
            // not advance the walk.
            if (marker == 0xDA || segmentLength < 2) return false;
            offset += 2 + segmentLength;
        }
        return false;
    }

    private static int ReadInt32BigEndian(ReadOnlySpan<byte> bytes) => (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
}
