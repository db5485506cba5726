namespace TalroVia.Core.Input;

/// <summary>
/// How a <see cref="TextRule"/> tidies text into its stored form on blur.
/// </summary>
public enum TextTidy
{
    /// <summary>The text is stored as typed.</summary>
    None = 0,

    /// <summary>Surrounding whitespace goes.</summary>
    Trim,

    /// <summary>Runs of whitespace become one space, and none leads or trails.</summary>
    Collapse,

    /// <summary>Every line loses its trailing whitespace, and the text its leading and trailing.</summary>
    Lines,

    /// <summary>One line, trimmed and upper-cased.</summary>
    SingleLineUppercase,

    /// <summary>One line, trimmed.</summary>
    SingleLine = Trim,

    /// <summary>A name a computer goes by: runs of whitespace collapsed and trimmed.</summary>
    Safe = Collapse,
}
