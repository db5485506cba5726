using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>The currency-forward amount readout: the digits at full size, the currency mark
/// rendered smaller so it reads as metadata after the number.</summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CdAmountText : TextBlock
{
    /// <summary>The mark renders at this fraction of the digits' size.</summary>
    private const double MarkRatio = 0.42;

    /// <summary>Thin space between the figure and the trailing mark.</summary>
    private const string Thin = "\u2009";

    /// <summary>
    /// A change to this property or to FontSize calls Rebuild, so the mark's size tracks the
    /// digits.
    /// </summary>
    public static readonly StyledProperty<CustomerDisplayMoney> AmountProperty =
        AvaloniaProperty.Register<CdAmountText, CustomerDisplayMoney>(nameof(Amount));

    private Run? _digits;
    /// <summary>
    /// This caches the last figure, mark placement and font size, which presumably lets Rebuild
    /// skip work when the shape is unchanged.
    /// </summary>
    private (string Figure, bool TrailingMark, double FontSize)? _shape;

    static CdAmountText()
    {
        // Class handlers are registered once per type, in the static constructor, rather than once
        // per instance.
        AmountProperty.Changed.AddClassHandler<CdAmountText>((control, _) => control.Rebuild());
        FontSizeProperty.Changed.AddClassHandler<CdAmountText>((control, _) => control.Rebuild());
    }

    public CustomerDisplayMoney Amount
    {
        get => GetValue(AmountProperty);
        set => SetValue(AmountProperty, value);
    }

    /// <summary>
    /// Lays the amount out as runs: the digits at the control's own size and the mark at
    /// <see cref="MarkRatio"/> of it, ahead of the digits or after them past a thin space. The
    /// same figure, placement and size leave the runs as they are.
    /// </summary>
    private void Rebuild()
    {
        var amount = Amount ?? CustomerDisplayMoney.Empty;
        var trailing = amount.Mark.Length > 0 && !amount.MarkBefore;
        (string Figure, bool TrailingMark, double FontSize) shape = (amount.Mark + "\u0000" + amount.Digits, trailing, FontSize);
        if (_digits is not null && _shape == shape)
        {
            return;
        }

        _shape = shape;
        _digits = new Run(amount.Digits);
        var runs = new InlineCollection();
        if (amount.Mark.Length == 0)
        {
            runs.Add(_digits);
        }
        else if (trailing)
        {
            runs.Add(_digits);
            runs.Add(new Run(Thin + amount.Mark) { FontSize = FontSize * MarkRatio });
        }
        else
        {
            runs.Add(new Run(amount.Mark) { FontSize = FontSize * MarkRatio });
            runs.Add(_digits);
        }

        Inlines = runs;
    }

    /// <summary>Re-targets the inherited type so the theme's TextBlock selectors still match.</summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);
}
