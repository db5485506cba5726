using System;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;




/// <summary>Gösterilen fatura resmi.</summary>
[EditionFeature(Feature.InvoiceAssistant)]
public sealed class InvoicePicture : Image
{
   public static readonly StyledProperty<byte[]?> JpegProperty =
      AvaloniaProperty.Register<InvoicePicture, byte[]?>(nameof(Jpeg));

   public byte[]? Jpeg
   {
      get => GetValue(JpegProperty);
      set => SetValue(JpegProperty, value);
   }

   // Image'in denetim sınıfı anahtarı; sınıf yeniden yazılımı aynı şablonu kullansın
   protected override Type StyleKeyOverride => typeof(Image);

   private Bitmap? shown;
   private int generation;

   protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
   {
      base.OnPropertyChanged(change);

      // Changes made before the control is attached are decoded once it is attached.
      if (change.Property == JpegProperty && VisualRoot is not null)
         ShowAsync(Jpeg);
   }

   protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
   {
      base.OnAttachedToVisualTree(e);
      ShowAsync(Jpeg);
   }

   // Decode ARKA İPLİKTE çözümlenir; UI iş parçacığı çizim hazırlığına bırakılır.
   private static Bitmap Decode(byte[] bytes)
   {
      using var stream = new MemoryStream(bytes);
      return new Bitmap(stream);
   }

   private async System.Threading.Tasks.Task ShowAsync(byte[]? bytes)
   {
      // Each call takes a new generation number, so only the most recent call may assign Source;
      // an earlier decode that finishes later sees a mismatch and stops.
      var mine = ++generation;

      Bitmap? bitmap = null;

      // Null or empty bytes skip decoding and clear the image.
      if (bytes is { Length: > 0 })
      {
         try
         {
            bitmap = await System.Threading.Tasks.Task
               .Run(() => Decode(bytes))
               .ConfigureAwait(true);
         }
         catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or NotSupportedException)
         {
            bitmap = null;
         }
      }

      // Bu çözümleme artık bayat — o an hangisi varsa onu göster.
      if (mine != generation)
      {
         bitmap?.Dispose();
         return;
      }

      Source = bitmap;

      // The old bitmap is disposed only after Source points at the new one, so the control is
      // never left drawing a disposed bitmap.
      shown?.Dispose( );

      shown = bitmap;
   }
}
