using System.Text.RegularExpressions;

namespace TalroVia.Core.Diagnostics;

public static partial class LogRedaction
{
    private const string RedactedPlaceholder = "[redacted]";

    /// <summary>
    /// A name segment that marks its whole value as sensitive, however much more
    /// descriptive the name is around it: <c>session_id</c> is a session
    /// identifier; <c>access_token_name</c> still holds a token. Kept short and
    /// unambiguous, because a segment is matched at every underscore or dot.
    /// </summary>
    public static readonly IReadOnlySet<string> SensitiveSegments =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "password", "passwd", "passphrase", "passcode",
            "pin", "otp", "secret", "token", "bearer",
            "credential", "credentials", "authorization", "cookie", "session",
            "entropy", "salt", "cvv", "iban", "cnic", "ntn",
            "phone", "mobile", "msisdn", "email", "address",
        };

    /// <summary>
    /// A compound name — <c>private_key</c>, <c>api_key</c> — is unmistakable as
    /// phrase, even though the wider name around it (<c>transactor_private_key_path</c>)
    /// carries none of the bare segments. These are kept as phrases precisely so
    /// that <c>marketing</c> and <c>keyboard</c> are not swept up with them.
    /// </summary>
    public static readonly IReadOnlyList<string> SensitiveFragments =
    [
        "private_key", "privatekey", "secret_key", "api_key", "apikey",
        "card_number", "account_number", "customer_name", "person_name",
        "full_name", "holder_name",
    ];

    /// <summary>
    /// The time <see cref="Scrub"/> is allowed to spend. A redactor cannot be
    /// allowed to slow the thing that is trying to report that things are slow.
    /// </summary>
    public const int ScrubTimeoutMilliseconds = 50;

    private static ReadOnlySpan<char> SegmentSeparators => ['_', '.'];

    public static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;

        // Fragments match anywhere as substrings, so "old_api_key_v2" is caught without any
        // segment of its own matching.
        foreach (var fragment in SensitiveFragments)
            if (name.Contains(fragment, StringComparison.Ordinal)) return true;

        // Only underscores and dots split a name, and lookups are ordinal, so "sessionId" and
        // "Session_id" contain no listed segment.
        foreach (var range in name.AsSpan().SplitAny(SegmentSeparators))
            if (SensitiveSegments.Contains(name[range])) return true;

        return false;
    }

    /// <summary>
    /// The single choke point between a caller and a log line: a sensitive
    /// name hides its value entirely, any other value is scrubbed.
    /// </summary>
    public static string Apply(string? name, string? value)
    {
        // The name is checked first, so a sensitive name hides even a null value: Apply("otp",
        // null) gives the placeholder.
        if (IsSensitiveName(name)) return RedactedPlaceholder;
        return value is null or "" ? string.Empty : Scrub(value);
    }

    /// <summary>
    /// Removes value shapes that should never be persisted, whatever their
    /// caller intended. Run last, over free text, so that an exception message
    /// carrying a National Identity Card number does not survive into the operational log.
    /// </summary>
    public static string Scrub(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        try
        {
            // Tokens go first so each is replaced whole; its dots would otherwise split it into
            // runs, and any run under 40 characters would survive.
            var redacted = JsonWebToken().Replace(value, RedactedPlaceholder);
            // This has to run before the mobile pattern, which has no word boundaries: in
            // "10345-1234567-1" it would match "0345-1234567" and leave "1" and "-1" behind.
            redacted = NationalIdentityCard().Replace(redacted, RedactedPlaceholder);
            // The closing \b and the required dot in the domain leave "user@localhost" unmasked.
            redacted = EmailAddress().Replace(redacted, RedactedPlaceholder);
            redacted = PakistaniMobileNumber().Replace(redacted, RedactedPlaceholder);

            // Last, because it is the bluntest: it catches shapes known and
            // unknown alike. A run of 40 or more base64 characters is, in this
            // system, a key, a signature or a digest.
            return LongOpaqueRun().Replace(redacted, RedactedPlaceholder);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout in any step discards the whole value, so partly scrubbed text is never
            // returned.
            return RedactedPlaceholder;
        }
    }

    // Source-generated, each with a match timeout, so a malformed or hostile
    // input cannot turn a log write into a stall.

    // Pakistan's identity card number: five digits, seven, one.
    [GeneratedRegex(@"\b\d{5}-\d{7}-\d\b", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: ScrubTimeoutMilliseconds)]
    private static partial Regex NationalIdentityCard();

    [GeneratedRegex(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+\b", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: ScrubTimeoutMilliseconds)]
    private static partial Regex EmailAddress();

    // Mobile numbers in the 3XX series, written with a leading +92 or 0 and
    // an optional hyphen after the carrier code.
    [GeneratedRegex(@"(?:\+92|0)3\d{2}-?\d{7}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: ScrubTimeoutMilliseconds)]
    private static partial Regex PakistaniMobileNumber();

    // JWT uses base64url segments: A-Za-z0-9 _ -.
    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+(?:\.[A-Za-z0-9_\-]*)?", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: ScrubTimeoutMilliseconds)]
    private static partial Regex JsonWebToken();

    // 40+ base64/base64url characters, including padding — not word
    // characters alone — so a padded digest or secret is caught whole rather
    // than stopping at a `=`. Applied after the pattern-specific replacements.
    [GeneratedRegex(@"\b[A-Za-z0-9+/=_\-]{40,}\b", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: ScrubTimeoutMilliseconds)]
    private static partial Regex LongOpaqueRun();
}
