namespace TalroVia.Presentation.ViewModels;

using TalroVia.Core.Formatting;

/// <summary>
/// The money symbol for an editor that has no <see cref="IValueFormatter"/> to ask.
/// <para>
/// <see cref="Before"/> and <see cref="Text"/> are <b>both</b> kept: the placement decides where the
/// text goes, and a currency with no shown form has an empty <see cref="Text"/> with its placement
/// still saying something.
/// </para>
/// </summary>
public readonly record struct MoneyAffix(string Text, bool Before)
{
  /// <summary>Whether the symbol is shown before the value.</summary>
  public bool ShowBefore => Before && !string.IsNullOrEmpty(Text);

  /// <summary>Whether the symbol is shown after the value.</summary>
  public bool ShowAfter => !Before && !string.IsNullOrEmpty(Text);

  /// <summary>The running currency's symbol and placement, taken from the formatter's profile.</summary>
  public static MoneyAffix From(IValueFormatter formatter)
  {
    ArgumentNullException.ThrowIfNull(formatter);
    // A null affix becomes an empty string, so ShowBefore and ShowAfter both read false while
    // Before still carries the placement.
    var decoration = formatter.Profile.Decoration;
    return new(decoration.Affix ?? string.Empty, decoration.Before);
  }
}
