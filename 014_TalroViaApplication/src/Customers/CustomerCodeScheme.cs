using System.Globalization;
using TalroVia.Application.Sync;

namespace TalroVia.Application.Customers;

/// <summary>
/// The customer-code scheme this machine mints from, and the one place that knows how a
/// sequence number becomes the string the customer is given.
/// </summary>
/// <remarks>
/// <b>Widening is a path, not a wall.</b> A counter past the width the prefix has been held
/// to becomes a longer <i>string</i>, never a refused record.
/// </remarks>
public sealed class CustomerCodeScheme
{
    /// <summary>
    /// The fixed prefix every new customer code carries. Empty: no prefix is configured.
    /// </summary>
    private const string FixedPrefix = "";

    /// <summary>
    /// The number width a manufactured code is held to. A sequence number wider than this
    /// is rendered at its own width.
    /// </summary>
    private const long FixedWidth = 5L;

    private readonly ICustomerCodeSequenceStore sequences;

    internal CustomerCodeScheme(ICustomerCodeSequenceStore sequences)
    {
        this.sequences = sequences;
    }

    /// <summary>
    /// The prefix every customer code shares, and whose family is the sequence a new one is
    /// counted in. Empty when none is configured, which means no minting at all.
    /// </summary>
    public string Prefix => FixedPrefix;

    /// <summary>Whether a new customer can be issued a code at all on this machine.</summary>
    public bool IsConfigured => Prefix.Length > 0;

    /// <summary>
    /// The code the next one manufactured would carry, without taking it — for a screen that
    /// wants to show the number but must not burn one. Empty when no prefix is configured.
    /// </summary>
    /// <remarks>
    /// The number shown here may already have been taken by the time the customer comes
    /// to save, and the operation allocates afresh at that point rather than trusting this read.
    /// </remarks>
    public string PeekNext()
    {
        // Without a prefix there is no sequence family to count in, so the screen shows nothing
        // rather than a bare number.
        if (!IsConfigured)
        {
            return string.Empty;
        }

        // A peek reads the counter without advancing it, so showing the number never burns one.
        var issue = sequences.PeekNext(Prefix);
        // A peek the store will not issue shows nothing rather than a guessed number.
        if (issue.Verdict != SequenceIssueVerdict.Issued)
        {
            return string.Empty;
        }

        return CustomerCodeFormat.Render(Prefix, issue.Value, Width);
    }

    internal long Width => FixedWidth;
}

/// <summary>
/// The <b>one</b> way a prefix and a sequence number become the string the customer is
/// given — the invariant decimal, zero-padded to the scheme's width and no further.
/// </summary>
internal static class CustomerCodeFormat
{
    /// <summary>
    /// <paramref name="sequence"/> padded to <paramref name="width"/> and prefixed. A
    /// sequence already at or past the width is rendered in full rather than clipped — a
    /// longer code that names the customer beats a short one that collides.
    /// </summary>
    internal static string Render(string prefix, long sequence, long width)
    {
        // Invariant culture keeps the digits free of group separators and culture-specific forms,
        // so the same sequence always renders the same code.
        var digits = sequence.ToString(CultureInfo.InvariantCulture);
        // For example, sequence 42 at width 5 renders prefix + "00042", while 123456 is already
        // wider and renders as prefix + "123456", unclipped.
        if (width <= digits.Length)
        {
            return prefix + digits;
        }

        // The cast to int is within range because width here is greater than the digit count of a
        // long.
        return prefix + digits.PadLeft((int)width, '0');
    }
}
