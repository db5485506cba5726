using Avalonia;

namespace TalroVia.Presentation.Views;

/// <summary>
/// An image whose picture is given as a brush.
///
/// <para>When <see cref="PictureProperty"/> holds an <see cref="Avalonia.Media.IImageBrush"/>
/// whose source is an <see cref="Avalonia.Media.IImage"/>, that image is shown; anything else
/// shows nothing.</para>
///
/// <para>It takes the size it is given; an unbounded side takes the image's own size. The image
/// is scaled uniformly and drawn with high-quality interpolation.</para>
/// </summary>
public sealed class BrandPicture : Avalonia.Controls.Image
{
    public static readonly Avalonia.StyledProperty<Avalonia.Media.IBrush?> PictureProperty =
        Avalonia.AvaloniaProperty.Register<BrandPicture, Avalonia.Media.IBrush?>(nameof(Picture));

    static BrandPicture()
    {
        // This handler runs for every instance on each change of Picture. Source is derived from
        // Picture and is overwritten every time.
        PictureProperty.Changed.AddClassHandler<BrandPicture>((picture, _) => picture.TakeSource());
    }

    public BrandPicture()
    {
        Stretch = Avalonia.Media.Stretch.Uniform;

        Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(
            this, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
    }

    public Avalonia.Media.IBrush? Picture
    {
        get => GetValue(PictureProperty);
        set => SetValue(PictureProperty, value);
    }

    /// <summary>
    /// A bounded side always claims all of its space. For example, with 200×∞ available and a
    /// 100×50 image, the result is 200 wide and 100 high.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var measured = base.MeasureOverride(availableSize);

        return new Avalonia.Size(
            double.IsInfinity(availableSize.Width) ? measured.Width : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? measured.Height : availableSize.Height);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        // Takes all of the space it is arranged in.
        base.ArrangeOverride(finalSize);
        return finalSize;
    }

    private void TakeSource()
    {
        // Null, a non-image brush, or an image brush whose source is not an IImage all clear
        // Source.
        Source = Picture is Avalonia.Media.IImageBrush { Source: Avalonia.Media.IImage image }
            ? image
            : null;
    }
}
