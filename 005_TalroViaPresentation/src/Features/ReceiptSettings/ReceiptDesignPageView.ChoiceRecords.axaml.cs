using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>Receipt design page: font and layout pickers beside a paper-like preview of the receipt.</summary>
[EditionFeature(Feature.PosWindows)]
public sealed partial class ReceiptDesignPageView : UserControl
{
}

/// <summary>One choice in a list — the itemsource item: its code and what to show, with IsYours marking
/// the store's own current value among the numbered choices.</summary>
[EditionFeature(Feature.PosWindows)]
public sealed record ReceiptOptionChoice(int Value, string Name, string Line = "", bool IsYours = false)
{
    /// <summary>True for the row holding the store's own current value.</summary>
    public bool ShowsYours => IsYours;
}

/// <summary>One entry in the font list — its code, its name and the face to show it in.</summary>
[EditionFeature(Feature.PosWindows)]
public sealed record ReceiptFontChoice(int Value, string Name, FontFamily Face);
