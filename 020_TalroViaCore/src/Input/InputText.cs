using System.Text;

namespace TalroVia.Core.Input;

/// <summary>
/// The shared vocabulary of what the input layer lets through.
/// </summary>
public static class InputText
{
    /// <summary>
    /// Whether a character is an ASCII, Arabic-Indic or Extended
    /// Arabic-Indic (Persian) digit.
    /// </summary>
    public static bool IsDigit(char c)
        => (uint)(c - '0') <= 9 || (uint)(c - '\u0660') <= 9 || (uint)(c - '\u06F0') <= 9;

    /// <summary>
    /// The ASCII form of an Arabic-Indic or Persian digit; any other
    /// character unchanged.
    /// </summary>
    public static char FoldDigit(char c)
        => (uint)(c - '\u0660') <= 9 ? (char)('0' + (c - '\u0660')) :
           (uint)(c - '\u06F0') <= 9 ? (char)('0' + (c - '\u06F0')) :
           c;

    /// <summary>
    /// Text with every such digit written in ASCII -- what persists, what
    /// parses and what a code is keyed by, so the same barcode scanned from
    /// either keyboard addresses the same product.
    /// </summary>
    public static string FoldDigits(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        foreach (var c in text)
        {
            // Untouched text is returned as the same instance; a new string is built only when
            // some digit actually changes.
            if (FoldDigit(c) != c)
            {
                // Folding maps one char to one char, so the result keeps the input's length
                // exactly.
                return string.Create(text.Length, text, static (span, source) =>
                {
                    for (var i = 0; i < source.Length; i++)
                        span[i] = FoldDigit(source[i]);
                });
            }
        }

        return text;
    }

    /// <summary>
    /// How many digits the text carries, in any of the recognised scripts.
    /// </summary>
    public static int CountDigits(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var count = 0;
        foreach (var c in text)
            count += IsDigit(c) ? 1 : 0;

        return count;
    }

    /// <summary>
    /// The text's digits, folded -- so a phone number typed with spaces
    /// still finds its customer.
    /// </summary>
    public static string DigitsOnly(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (IsDigit(c))
                builder.Append(FoldDigit(c));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A character that may appear in a code or an email: every printable
    /// ASCII character from <c>!</c> to <c>~</c>.
    /// </summary>
    public static bool IsCodeCharacter(char c) => c is >= '!' and <= '~';

    /// <summary>
    /// A control character, as <see cref="char.IsControl(char)"/> has it.
    /// </summary>
    public static bool IsControl(char c) => char.IsControl(c);

    /// <summary>
    /// Each run of line breaks and tabs becomes a single space and other
    /// control characters go -- a code, name or paste is one line.
    /// </summary>
    public static string ToSingleLine(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;

        foreach (var c in text)
        {
            switch (c)
            {
                // Consecutive breaks and tabs, such as a CRLF pair, give one space; other control
                // characters between them are dropped without ending the run.
                case '\n' or '\r' or '\t':
                    if (!pendingSpace)
                        builder.Append(' ');
                    pendingSpace = true;
                    break;
                default:
                    pendingSpace &= IsControl(c);
                    if (!IsControl(c))
                        builder.Append(c);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Lines survive, tabs become spaces, everything else control goes -- a
    /// customer's address is many lines, printed as they are typed.
    /// </summary>
    public static string ToMultiLine(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        // CRLF is rewritten before lone CR so a Windows break becomes one newline, not two.
        var normalised = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

        foreach (var c in normalised)
        {
            if (c == '\n')
                builder.Append(c);
            else if (c == '\t')
                builder.Append(' ');
            else if (!IsControl(c))
                builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Runs of whitespace collapse to one space and trimmed -- a contact's
    /// name is one line stored cleanly.
    /// </summary>
    public static string Collapse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;

        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Space is only queued once something has been written, and only written before a
                // following character, so leading and trailing whitespace vanish.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Trailing whitespace leaves every line, and nothing may lead or trail
    /// the text -- what an address field stores. Interior blank lines stay:
    /// an address may group its parts that way.
    /// </summary>
    public static string TrimLines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A lone CR is not split on here; TrimEnd then strips it as whitespace from the end of its
        // line.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < lines.Length; i++)
            lines[i] = lines[i].TrimEnd();

        return string.Join('\n', lines).Trim();
    }

    /// <summary>
    /// Whitespace and control characters removed outright.
    /// </summary>
    public static string StripWhitespace(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);

        foreach (var c in text)
        {
            if (!char.IsWhiteSpace(c) && !IsControl(c))
                builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whether the text holds a control character -- line breaks excepted
    /// when <paramref name="multiLine"/> is set.
    /// </summary>
    public static bool HasDisallowedControl(string text, bool multiLine)
    {
        ArgumentNullException.ThrowIfNull(text);

        foreach (var c in text)
        {
            // The pattern reads as (multiLine and '\n') or '\r', so a carriage return is skipped
            // even when multiLine is false.
            if (multiLine && c is '\n' or '\r')
                continue;

            if (IsControl(c))
                return true;
        }

        return false;
    }
}
