using System;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;

namespace TalroVia.Presentation.Catalog;

/// <summary>The wiring's renderer — Avalonia bitmaps, which need that toolkit's bootstrap to exist.</summary>
public sealed class AvaloniaPictureRenderer : IProductPictureRenderer
{
   public ReducedPicture? Reduce(ReadOnlyMemory<byte> chosen) => ProductPicture.Reduce(chosen);

   public Bitmap? Draw(ReadOnlyMemory<byte> stored)
   {
      if (stored.IsEmpty)
         return null;
      try
      {
         // Copied to an array because the bitmap is read from a stream; the stream is disposed
         // once the bitmap is built.
         using var source = new MemoryStream(stored.ToArray(), writable: false);
         return new Bitmap(source);
      }
      catch (Exception failure) when (failure is not OutOfMemoryException)
      {
         // A picture that cannot be decoded draws nothing.
         return null;
      }
   }

   /// <summary>
   /// The picture at most <paramref name="longEdge"/> pixels on its longer side — what an on-screen surface
   /// shows, so a small tile never holds the stored resolution.
   /// </summary>
   /// <remarks>
   /// <para>The size comes from the stored header where it can be read; a picture already within the bound
   /// decodes at its own size. When the header withholds the size, the decoded bitmap is scaled down
   /// (<see cref="DrawThenFit"/>).</para>
   /// </remarks>
   public Bitmap? Draw(ReadOnlyMemory<byte> stored, int longEdge)
   {
      if (stored.IsEmpty)
         return null;
      // A bound of zero or less means no bound.
      if (longEdge <= 0)
         return Draw(stored);
      try
      {
         // The header's own size reader is StoredPictureHeader, not the ImageHeader shown above.
         if (!StoredPictureHeader.TryReadSize(stored.Span, out int width, out int height))
            return DrawThenFit(stored, longEdge);
         // Within the bound already: decode at its own size.
         if (Math.Max(width, height) <= longEdge)
            return Draw(stored);
         using var source = new MemoryStream(stored.ToArray(), writable: false);
         // The longer side is decoded to the bound; the other follows the aspect ratio, so a
         // 4000×3000 picture at 200 decodes near 200×150.
         return width >= height
            ? Bitmap.DecodeToWidth(source, longEdge, BitmapInterpolationMode.HighQuality)
            : Bitmap.DecodeToHeight(source, longEdge, BitmapInterpolationMode.HighQuality);
      }
      catch (Exception failure) when (failure is not OutOfMemoryException)
      {
         // Same as the full decode: a picture that cannot be decoded draws nothing.
         return null;
      }
   }

   /// <summary>
   /// The fallback when the header withholds the size — full decode, then scaling down with
   /// <c>CreateScaledBitmap</c> when the decoded result exceeds <paramref name="longEdge"/>; the full-size
   /// bitmap is released before returning.
   /// </summary>
   private Bitmap? DrawThenFit(ReadOnlyMemory<byte> stored, int longEdge)
   {
      var decoded = Draw(stored);
      if (decoded is null)
         return null;
      int width = decoded.PixelSize.Width;
      int height = decoded.PixelSize.Height;
      if (Math.Max(width, height) <= longEdge)
         return decoded;
      // Example: 1200×800 at 300 gives a ratio of 0.25 and a 300×200 target; each side is kept at
      // least 1 pixel.
      double ratio = (double)longEdge / Math.Max(width, height);
      var target = new PixelSize(Math.Max(1, (int)Math.Round(width * ratio)),
         Math.Max(1, (int)Math.Round(height * ratio)));
      var scaled = decoded.CreateScaledBitmap(target, BitmapInterpolationMode.HighQuality);
      // The full-size bitmap is released once the scaled copy exists; only the copy goes back to
      // the caller.
      decoded.Dispose();
      return scaled;
   }
}
