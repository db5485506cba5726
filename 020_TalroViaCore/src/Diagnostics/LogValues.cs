namespace TalroVia.Core.Diagnostics;

/// <summary>
/// Text helpers shared by the log types, so every piece of a line is made safe the same way.
/// </summary>
public static class LogValues
{
    /// <summary>
    /// Replaces every control character — line breaks, tabs, NUL, escape — with a space, so the
    /// text stays on one line and cannot forge another entry or move a terminal's cursor.
    /// </summary>
    /// <remarks>
    /// The same rule <see cref="LogRecordFormatter"/> applies to the control characters it does not
    /// escape. Text without any is returned as it is.
    /// </remarks>
    public static string NeutraliseControlCharacters(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        foreach (var ch in text)
        {
            if (char.IsControl(ch))
            {
                return string.Create(text.Length, text, static (destination, source) =>
                {
                    for (var index = 0; index < source.Length; index++)
                    {
                        destination[index] = char.IsControl(source[index]) ? ' ' : source[index];
                    }
                });
            }
        }

        return text;
    }
}
