using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>
/// One printed line of the receipt preview: its text or its picture, and how it is drawn.
/// </summary>
[EditionFeature(Feature.CheckoutScreen)]
public sealed record ReceiptPaperLineViewModel(
    string Text,
    bool IsBold,
    bool IsTall,
    Avalonia.Media.Imaging.Bitmap? Picture,
    double PictureWidth,
    Avalonia.Layout.HorizontalAlignment PictureAlignment,
    int Scale = 1)
{
    /// <summary>
    /// Scale 2 sets only this flag; scale 1 leaves both flags false.
    /// </summary>
    public bool IsScale2 => Scale == 2;

    /// <summary>
    /// Any scale of 3 or more is drawn as scale 3, so a larger number never adds a size.
    /// </summary>
    public bool IsScale3 => Scale >= 3;

    /// <summary>True when this line carries a picture.</summary>
    public bool HasPicture => Picture is not null;

    /// <summary>True when this line carries text instead of a picture.</summary>
    public bool HasText => Picture is null;
}

/// <summary>
/// One paper in the side-by-side comparison: its name, its line and the lines it prints.
/// </summary>
[EditionFeature(Feature.CheckoutScreen)]
public sealed record ReceiptComparePaper(
    string Name,
    string Line,
    IReadOnlyList<ReceiptPaperLineViewModel> Lines);
