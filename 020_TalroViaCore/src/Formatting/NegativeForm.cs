namespace TalroVia.Core.Formatting;

/// <summary>How a negative figure is marked.</summary>
public enum NegativeForm
{
    /// <summary>A leading minus sign: <c>-1,250.00</c>.</summary>
    Minus,

    /// <summary>The accounting form, in brackets: <c>(1,250.00)</c>.</summary>
    Parentheses,
}
