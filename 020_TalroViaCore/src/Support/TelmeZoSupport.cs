namespace TalroVia.Core.Support;

/// <summary>
/// The one published way to reach us about a shop's own use of the product.
/// </summary>
/// <remarks>
/// There is deliberately ONE of these and no value stored in the shop's
/// database. The shop manages its stock and its customers from that file,
/// and a field there for "your Systems' contact details" would be a
/// destination anyone with a Manager Passcode could change in order that
/// a complaint about their business be sent somewhere else. The shop can
/// export the file and read it with any tool it likes; the place it is told
/// to write to is fixed, visible, and ours.
/// </remarks>
public static class TelmeZoSupport
{
    /// <summary>
    /// E.164: no spaces, no formatting, so it opens as a conversation in a
    /// messaging application instead of failing there.
    /// </summary>
    public const string WhatsAppE164 = "+923000000000";

    /// <summary>
    /// The same name appears on receipts and in the powered-by line, so changing it changes both.
    /// </summary>
    public const string ProductName = "TalroVia";

    /// <summary>
    /// One line, grouped for reading: a person asked to write to us does not
    /// retype a twelve-figure run on faith.
    /// </summary>
    /// <remarks>
    /// The grouping is the other half of the rule above. It does not change
    /// the value.
    /// </remarks>
    public static string ReceiptLine => $"{ProductName} · {Grouped(WhatsAppE164)}";

    /// <summary>
    /// Said where an archive's original software is brought back to life, and
    /// nowhere else a customer could mistake it for part of the document.
    /// </summary>
    public static string PoweredByLine => $"Powered by {ProductName}";

    /// <summary>
    /// The E.164 number, split into groups of five, four and four for reading.
    /// Returned UNCHANGED when it is not a well-formed Pakistani E.164 number,
    /// because grouping is a convenience of speech and must never be a
    /// validation or a rewrite.
    /// </summary>
    public static string Grouped(string e164)
    {
        // Only a null is refused; every other string, however malformed, is returned unchanged
        // below.
        ArgumentNullException.ThrowIfNull(e164);

        // "+92" + ten digits. Anything else is handed back as it was given.
        if (e164.Length != 13 || e164[0] != '+' || !e164.Skip(1).All(char.IsAsciiDigit))
        {
            // Handing the text back rather than throwing keeps a receipt printable even when the
            // number is malformed.
            return e164;
        }

        // For "+923000000000" this gives "+9230 0000 0000": the dialling code plus two digits,
        // then four and four.
        return string.Join(
            ' ',
            e164[..5],
            e164[5..9],
            e164[9..]);
    }
}
