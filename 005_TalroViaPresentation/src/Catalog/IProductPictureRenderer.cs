using System;
using Avalonia.Media.Imaging;

namespace TalroVia.Presentation.Catalog;

/// <summary>Reduces a chosen product picture for storage and draws stored pictures for the screen.</summary>
public interface IProductPictureRenderer
{
   ReducedPicture? Reduce(ReadOnlyMemory<byte> chosen);

   Bitmap? Draw(ReadOnlyMemory<byte> stored);

   /// <summary>The picture for a surface at most <paramref name="longEdge"/> pixels long; by default the full decode.</summary>
   public Bitmap? Draw(ReadOnlyMemory<byte> stored, int longEdge) => Draw(stored);
}
