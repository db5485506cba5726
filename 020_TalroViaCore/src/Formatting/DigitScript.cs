namespace TalroVia.Core.Formatting;

/// <summary>The shapes the digits of a formatted value are written in.</summary>
public enum DigitScript
{
    /// <summary>The Latin digits 0 to 9. The default.</summary>
    Latin,

    /// <summary>The Eastern Arabic-Indic digits U+0660 to U+0669.</summary>
    ArabicIndic,
}
