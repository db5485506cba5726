using System;
using System.Buffers.Binary;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// Reads a picture's pixel size from its container header — PNG, JPEG, GIF, BMP and WebP — without
/// decoding the picture.
/// </summary>
public static class ImageHeader
{
   /// <summary>
   /// Reads the picture's own pixel size from its container header. Returns <see langword="false"/> when the
   /// bytes neither are a picture this recognises nor carry a usable size inside its header, so the caller
   /// falls back to a full decode.
   /// </summary>
   public static bool TryReadSize(ReadOnlySpan<byte> file, out int width, out int height)
   {
      width = 0;
      height = 0;
      // Sixteen bytes cover every signature test below, including the WebP one at offset 8;
      // shorter input is never recognised.
      bool known = file.Length >= 16;
      if (known && file[0] == 0x89 && file[1] == 0x50 && file[2] == 0x4e && file[3] == 0x47) known = Png(file, out width, out height);
      else if (known && file[0] == 0xff && file[1] == 0xd8) known = Jpeg(file, out width, out height);
      else if (known && file[0] == 0x47 && file[1] == 0x49 && file[2] == 0x46) known = Gif(file, out width, out height);
      else if (known && file[0] == 0x42 && file[1] == 0x4d) known = Bmp(file, out width, out height);
      else if (known && file[0] == 0x52 && file[1] == 0x49 && file[2] == 0x46 && file[3] == 0x46
            && file[8] == 0x57)
         known = Webp(file, out width, out height);
      else known = false;
      // A size of zero or beyond 65535 on either side is no answer.
      return known && width > 0 && height > 0 && width <= 65535 && height <= 65535;
   }

   private static bool Png(ReadOnlySpan<byte> file, out int width, out int height)
   {
      width = 0;
      height = 0;
      if (file.Length < 24)
         return false;
      // The PNG header chunk follows the eight-byte signature and its own length and type, putting
      // width at 16 and height at 20, big-endian.
      width = (int)BigEndian32(file, 16);
      height = (int)BigEndian32(file, 20);
      return true;
   }

   private static bool Gif(ReadOnlySpan<byte> file, out int width, out int height)
   {
      // GIF keeps width and height as little-endian 16-bit values at 6 and 8; the 16-byte minimum
      // already covers them.
      width = file[6] | (file[7] << 8);
      height = file[8] | (file[9] << 8);
      return true;
   }

   private static bool Bmp(ReadOnlySpan<byte> file, out int width, out int height)
   {
      width = 0;
      height = 0;
      if (file.Length < 26)
         return false;
      width = BitConverter.ToInt32(file.Slice(18, 4));
      // A negative BMP height marks a top-down picture, so only its magnitude is the size.
      height = Math.Abs(BitConverter.ToInt32(file.Slice(22, 4)));
      return true;
   }

   private static bool Jpeg(ReadOnlySpan<byte> file, out int width, out int height)
   {
      width = 0;
      height = 0;
      // Starts past the two-byte start-of-image marker.
      int position = 2;
      while (position + 4 <= file.Length)
      {
         // Bytes between segments that are not a marker are skipped one at a time.
         if (file[position] != 0xff) { position++; continue; }
         byte marker = file[position + 1];
         // A repeated 0xff is fill before the marker byte.
         if (marker == 0xff) { position++; continue; }
         // Restart markers, the start marker and 0x01 carry no length field, so only their two
         // bytes are stepped over.
         if (marker is >= 0xd0 and <= 0xd7 or 0x01 or 0xd8) { position += 2; continue; }
         // Start-of-frame markers; 0xc4, 0xc8 and 0xcc share the range but are not frames. The
         // frame stores height before width, at offsets 5 and 7.
         if (marker is >= 0xc0 and <= 0xcf && marker is not 0xc4 and not 0xc8 and not 0xcc)
         {
            if (position + 9 > file.Length)
               return false;
            height = (file[position + 5] << 8) | file[position + 6];
            width = (file[position + 7] << 8) | file[position + 8];
            return true;
         }
         int segment = (file[position + 2] << 8) | file[position + 3];
         // A length below 2 cannot cover its own field and would stall the walk.
         if (segment < 2)
            return false;
         // The length counts itself but not the two marker bytes.
         position += 2 + segment;
      }
      return false;
   }

   // VP8X states the size as width-minus-one and height-minus-one on three little-endian bytes each, at 24
   // and 27. The lossless (VP8L) header carries them on fourteen bits each after its signature byte at 20;
   // the lossy (VP8) frame header holds them on two bytes each at 26 and 28, the top two bits being scale.
   private static bool Webp(ReadOnlySpan<byte> file, out int width, out int height)
   {
      width = 0;
      height = 0;
      if (file.Length < 30)
         return false;
      if (file[8] != 0x57 || file[9] != 0x45 || file[10] != 0x42 || file[11] != 0x50)
         return false;
      if (file[12] == 'V' && file[13] == 'P' && file[14] == '8' && file[15] == 'X')
      {
         // Stored minus one, so bytes 00 00 00 mean a width of 1.
         width = 1 + (file[24] | (file[25] << 8) | (file[26] << 16));
         height = 1 + (file[27] | (file[28] << 8) | (file[29] << 16));
         return true;
      }
      if (file[12] == 'V' && file[13] == 'P' && file[14] == '8' && file[15] == 'L' && file[20] == 0x2f)
      {
         // Fourteen bits each after the signature byte: bits 0-13 width, 14-27 height, both stored
         // minus one.
         uint bits = BitConverter.ToUInt32(file.Slice(21, 4));
         width = (int)(bits & 0x3fff) + 1;
         height = (int)((bits >> 14) & 0x3fff) + 1;
         return true;
      }
      if (file[12] == 'V' && file[13] == 'P' && file[14] == '8' && file[15] == ' ')
      {
         // The mask drops the top two scale bits, keeping a size of up to 16383.
         width = (file[26] | (file[27] << 8)) & 0x3fff;
         height = (file[28] | (file[29] << 8)) & 0x3fff;
         return true;
      }
      return false;
   }

   private static uint BigEndian32(ReadOnlySpan<byte> file, int at) =>
      ((uint)file[at] << 24) | ((uint)file[at + 1] << 16) | ((uint)file[at + 2] << 8) | file[at + 3];
}
