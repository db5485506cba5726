using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Application.Printing;

/// <summary>
/// Chooses which QR code a receipt carries.
///
/// A receipt under an FBR regime carries the authority's payload. A receipt with no tax
/// regime carries the self-verifiable payload written by <see cref="ReceiptQrCodec.Encode"/>
/// and checked by <see cref="ReceiptQrCodec.Verify"/>, which needs no connection.
/// </summary>
public static class ReceiptQrSlot
{
    /// <summary>
    /// The QR code for a receipt under <paramref name="regime"/>, or <see langword="null"/>
    /// when it gets none.
    /// </summary>
    public static ReceiptQr? Resolve(TaxRegimeState regime, string? authorityPayload, string? localPayload) => regime switch
    {
        // Non-FBR: the verifiable QR, never the authority payload.
        TaxRegimeState.None => string.IsNullOrEmpty(localPayload) ? null : new ReceiptQr(
            payload: localPayload,
            kind: ReceiptQrKind.SelfVerifiable),
        TaxRegimeState.FbrDigitalInvoicing => string.IsNullOrEmpty(authorityPayload) ? null : new ReceiptQr(
            payload: authorityPayload,
            kind: ReceiptQrKind.FbrDigitalInvoicing),
        TaxRegimeState.FbrPointOfSale => string.IsNullOrEmpty(authorityPayload) ? null : new ReceiptQr(
            payload: authorityPayload,
            kind: ReceiptQrKind.FbrPointOfSale),
        // No code at all rather than a provisional one; the pending notice stands in for it.
        TaxRegimeState.FbrPending => null,
        _ => throw new ArgumentOutOfRangeException(nameof(regime), regime, null),
    };

    /// <summary>
    /// Whether the receipt must print the pending notice.
    /// </summary>
    public static bool RequiresPendingNotice(TaxRegimeState regime)
        => regime == TaxRegimeState.FbrPending;
}

/// <summary>
/// One key's material and its identity.
/// </summary>
/// <remarks>
/// The length is enforced once, in the constructor: a short key is a weaker MAC on every
/// receipt it signs.
/// </remarks>
public sealed class ReceiptQrKey
{
    public const int MaterialBytes = 32;

    private readonly byte[] material;

    /// <param name="uid">
    /// The key's own identity, distinct from the business's.
    /// </param>
    public ReceiptQrKey(Guid uid, int generation, ReadOnlySpan<byte> material, bool isCurrent)
    {
        // Generations start at 1; zero and negative values are refused.
        ArgumentOutOfRangeException.ThrowIfLessThan(generation, 1);
        // An exact length of 32 bytes: a longer key is refused as well.
        if (material.Length != MaterialBytes)
        {
            throw new ArgumentException(
                $"A receipt QR key is {MaterialBytes} bytes. A short key is a weaker MAC on every"
                + " receipt the business has ever issued, so it is refused rather than padded.",
               nameof(material));
        }

        Uid = uid;
        Generation = generation;
        IsCurrent = isCurrent;

        // A copy is kept, so a caller that later clears or reuses its buffer does not change this
        // key.
        this.material = material.ToArray();
    }

    public Guid Uid { get; }

    /// <summary>The key's generation, starting at 1.</summary>
    public int Generation { get; }

    /// <summary>
    /// Whether new receipts are signed with this key rather than merely accepted.
    /// </summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// The material the MAC is keyed with.
    /// </summary>
    public ReadOnlyMemory<byte> Material => material;

    /// <summary>
    /// Prints neither the material nor the uid, so logging a key does not expose it.
    /// </summary>
    public override string ToString()
        => FormattableString.Invariant($"ReceiptQrKey(generation {Generation}, current: {IsCurrent})");
}

/// <summary>
/// Writes and verifies the self-verifiable receipt QR payload.
/// </summary>
/// <remarks>
/// The payload is the tag, the business reference, the business number, the business day
/// and the total in scaled units, followed by a truncated HMAC over all of them.
/// </remarks>
public static class ReceiptQrCodec
{
    public const string FormatTag = "SP1";

    public const string StoreCreditFormatTag = "SC1";

    /// <summary>The payload's delimiter.</summary>
    public const char Separator = '*';

    /// <summary>The length of the printed MAC in bytes.</summary>
    public const int MacBytes = 8;

    /// <summary>
    /// Encodes a payload as its signed text followed by the separator and the MAC in hex.
    /// </summary>
    /// <param name="key">
    /// The key to sign with.
    /// </param>
    public static string Encode(ReceiptQrPayload payload, ReceiptQrKey key, string tag = FormatTag)
    {
        ArgumentNullException.ThrowIfNull(key);

        var signed = SignedText(payload, tag);
        // The hex is uppercase; the parser reads either case, so case makes no difference to
        // verifying.
        var mac = Convert.ToHexString(Mac(signed, key.Material));

        return FormattableString.Invariant($"{signed}{Separator}{mac}");
    }

    public static ReceiptQrVerification Verify(
        string text,
        string businessReference,
        IReadOnlyList<ReceiptQrKey> keys,
        string tag = FormatTag)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(businessReference);
        ArgumentNullException.ThrowIfNull(keys);

        // A failed parse carries no payload; every later verdict does.
        if (!TryParse(text, tag, out var payload, out var signed, out var presentedMac))
        {
            return new ReceiptQrVerification(ReceiptQrVerdict.Malformed, Payload: null);
        }

        // Before the MAC, and ordinally: a receipt of another business reads as that, not
        // as forged.
        if (!string.Equals(payload.BusinessReference, businessReference, StringComparison.Ordinal))
        {
            return new ReceiptQrVerification(ReceiptQrVerdict.OtherBusiness, payload);
        }

        // Every key the reader holds is tried, current and not.
        foreach (var key in keys)
        {
            // Compares in fixed time so the running time does not show how many leading bytes of a
            // guessed MAC were right.
            if (CryptographicOperations.FixedTimeEquals(Mac(signed, key.Material), presentedMac))
            {
                // A match on any key counts, so receipts signed before a key change still verify
                // as long as the old key is listed.
                return new ReceiptQrVerification(ReceiptQrVerdict.Verified, payload);
            }
        }

        // An empty key list always ends here for a payload that is otherwise well formed.
        return new ReceiptQrVerification(ReceiptQrVerdict.MacFailed, payload);
    }

    /// <summary>
    /// The text the MAC is computed over. The tag is inside it: a MAC over the payload alone
    /// would let the same fields stand up as a different document.
    /// </summary>
    public static string SignedText(ReceiptQrPayload payload, string tag = FormatTag)
    {
        // Refused rather than escaped: an unescaping step would make the MAC's field
        // boundaries depend on it.
        if (Fault(payload.BusinessReference, nameof(ReceiptQrPayload.BusinessReference)) is { } fault)
        {
            throw new ArgumentException(fault, nameof(payload));
        }

        if (Fault(payload.BusinessNumber, nameof(ReceiptQrPayload.BusinessNumber)) is { } fault1)
        {
            throw new ArgumentException(fault1, nameof(payload));
        }

        // Invariant culture keeps the day as yyyyMMdd digits and the total free of group
        // separators, so both sides sign the same bytes, for example "SP1*R*N*20240105*1250".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{tag}{Separator}{payload.BusinessReference}{Separator}{payload.BusinessNumber}"
                + $"{Separator}{payload.BusinessDay:yyyyMMdd}{Separator}{payload.TotalScaledUnits}");
    }

    /// <returns>
    /// Why <paramref name="value"/> cannot be signed, or <see langword="null"/> when it can.
    /// </returns>
    private static string? Fault(string value, string name)
    {
        // The parser refuses an empty reference or number before it gets here, so this guards
        // Encode.
        if (string.IsNullOrEmpty(value))
        {
            return $"'{name}' is empty. Every field of the ADR-0005 payload identifies the document, and a"
                + " blank one makes the MAC cover less than it claims to.";
        }

        if (value.Contains(Separator, StringComparison.Ordinal))
        {
            return $"'{name}' contains '{Separator}', which separates the payload's fields. It is refused"
                + " rather than escaped: an unescaping step would make the MAC's field boundaries depend on"
                + " it, and a boundary confusion is how two documents come to share one signature.";
        }

        return null;
    }

    /// <summary>
    /// The MAC a receipt prints: HMAC-SHA-256 truncated to 64 bits.
    /// </summary>
    private static byte[] Mac(string signed, ReadOnlyMemory<byte> keyMaterial)
    {
        var full = HMACSHA256.HashData(keyMaterial.Span, Encoding.UTF8.GetBytes(signed));

        // Only the first 8 of the 32 bytes are kept, so the printed MAC is 16 hex characters.
        return full[..MacBytes];
    }

    private static bool TryParse(
        string text,
        string tag,
        out ReceiptQrPayload payload,
        out string signed,
        out byte[] presentedMac)
    {
        payload = default;
        signed = string.Empty;
        presentedMac = [];

        // A fixed shape: exactly this many fields, no more.
        var parts = text.Split(Separator);
        // Six fields: tag, reference, number, day, total and MAC. A separator left inside any
        // field raises the count and is refused.
        if (parts.Length != 6 || !string.Equals(parts[0], tag, StringComparison.Ordinal))
        {
            return false;
        }

        // An empty reference or number is reported as Malformed here, not as an exception thrown
        // later from SignedText.
        if (parts[1].Length == 0 || parts[2].Length == 0)
        {
            return false;
        }

        if (!DateOnly.TryParseExact(parts[3], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return false;
        }

        // Only a sign is allowed, with no spaces or thousands separators, so the total keeps one
        // spelling.
        if (!long.TryParse(parts[4], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var units))
        {
            return false;
        }

        // Checked before decoding so that a MAC of any other length never reaches the comparison.
        if (parts[5].Length != MacBytes * 2)
        {
            return false;
        }

        try
        {
            presentedMac = Convert.FromHexString(parts[5]);
        }
        catch (FormatException)
        {
            return false;
        }

        payload = new ReceiptQrPayload(parts[1], parts[2], day, units);
        // The signed text is rebuilt from the parsed fields rather than cut from the scan, so it
        // is always in the shape Encode signs; a leading '+' or zero in the total is dropped here
        // and the MAC will not match.
        signed = SignedText(payload, tag);

        return true;
    }
}

/// <summary>
/// The fields a receipt QR signs.
/// </summary>
public readonly record struct ReceiptQrPayload(
    string BusinessReference,
    string BusinessNumber,
    DateOnly BusinessDay,
    long TotalScaledUnits);

/// <summary>
/// The result of verifying one scanned QR.
/// </summary>
/// <remarks>
/// The payload is present for every verdict except <see cref="ReceiptQrVerdict.Malformed"/>.
/// </remarks>
public readonly record struct ReceiptQrVerification(ReceiptQrVerdict Verdict, ReceiptQrPayload? Payload);
