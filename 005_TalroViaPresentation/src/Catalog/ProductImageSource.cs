using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using TalroVia.Application.Catalog;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// Product pictures for the screens, read from the product image store by hash and drawn through the
/// picture renderer. Each hash is drawn once; a hash the store did not hold is asked for again after
/// replication brings pictures.
/// </summary>
public sealed class ProductImageSource : IProductImageSource
{
   private readonly IProductImageStore store;
   private readonly IProductPictureRenderer? renderer;
   private readonly object gate = new();
   private readonly Dictionary<string, Bitmap?> drawn = new(StringComparer.Ordinal);

   public ProductImageSource(IProductImageStore store, IProductPictureRenderer? renderer)
   {
      ArgumentNullException.ThrowIfNull(store);
      this.store = store;
      this.renderer = renderer;
   }

   /// <summary>The picture with <paramref name="hash"/> drawn for the screen; null when none is held or nothing draws.</summary>
   public Bitmap? Picture(string hash)
   {
      if (string.IsNullOrEmpty(hash) || renderer is null)
         return null;
      lock (gate)
      {
         if (drawn.TryGetValue(hash, out var known))
            return known;
         var stored = store.Find(hash);
         var picture = stored is null ? null : renderer.Draw(stored.Bytes);
         drawn[hash] = picture;
         return picture;
      }
   }

   /// <summary>Replication brought pictures: the hashes found missing are read again on their next ask.</summary>
   public void NotePicturesArrived()
   {
      lock (gate)
      {
         foreach (var missing in drawn.Where(each => each.Value is null).Select(each => each.Key).ToList())
            drawn.Remove(missing);
      }
   }
}
