namespace TalroVia.Domain.Catalog;

/// <summary>
/// What a barcode decoded to <i>against</i> a particular template.
/// </summary>
public readonly record struct EmbeddedBarcodeReading(
    BarcodeDecodeVerdict Verdict,
    string ItemCode,
    decimal Value,
    EmbeddedDataKind Kind)
{
    /// <summary><see langword="true"/> only when the barcode was this template's and decoded cleanly.</summary>
    public bool IsDecoded => Verdict == BarcodeDecodeVerdict.Decoded;
}

/// <summary>
/// A store's own description of its embedded-data barcode layout — a pure transform from a scanned
/// string to an item code and a value.
/// </summary>
public sealed record BarcodeTemplate(
    Guid Uid,
    string Name,
    string Prefix,
    int TotalLength,
    int ItemCodeOffset,
    int ItemCodeLength,
    int ValueOffset,
    int ValueLength,
    int ValueDecimals,
    EmbeddedDataKind EmbeddedKind,
    bool HasCheckDigit,
    bool RequireValidCheckDigit = true,
    bool IsActive = true)
{
    /// <summary>
    /// The largest number of decimals a decode will divide out (<c>10^6</c>).
    /// </summary>
    public const int MaximumValueDecimals = 6;

    /// <summary>
    /// Whether the field layout is <i>decodable</i>: a field that runs past <see cref="TotalLength"/>,
    /// or a divisor finer than six places, is not a barcode format, it is a mistake.
    /// </summary>
    public bool Validate()
    {
        if (Prefix.Length == 0)
            return false;
        if (TotalLength <= 0 || ItemCodeLength <= 0 || ValueLength <= 0)
            return false;
        if (ValueDecimals < 0 || ValueDecimals > MaximumValueDecimals || ValueDecimals > ValueLength)
            return false;
        if (ItemCodeOffset < 0 || ValueOffset < 0)
            return false;
        if (ItemCodeOffset + ItemCodeLength > TotalLength || ValueOffset + ValueLength > TotalLength)
            return false;
        // Eighteen digits always fit in a long, so a field that passes here never overflows the
        // parse in Decode.
        if (ValueLength > 18)
            return false;
        return true;
    }

    /// <summary>
    /// Decode <paramref name="scanned"/> against this template.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Descending validation.</b> <see cref="EmbeddedBarcodeReading"/>'s verdicts are how a caller
    /// tells "not this template" (descend to the next) from "this template, but damaged" (report it).
    /// A template that is not this barcode's is <i>not an error</i> — a store carries several — but a
    /// barcode that <i>is</i> this template's and fails its check digit is, to conflate with "unknown
    /// product" is to lose a real report.
    /// </para>
    /// </remarks>
    public EmbeddedBarcodeReading Decode(string scanned)
    {
        ArgumentNullException.ThrowIfNull(scanned);

        // An invalid layout throws rather than returning a verdict, since offsets past TotalLength
        // would make Substring throw on every scan.
        if (!Validate())
            throw new InvalidOperationException(FormattableString.Invariant(
                $"Barcode template '{Name}' has a field layout that cannot decode anything — a field runs past the barcode's {TotalLength} characters, or declares more than {MaximumValueDecimals} decimals. A template is configuration and must be validated before it is stored."));

        // Length and prefix decide ownership: a code failing either belongs to another template
        // and is not reported as damage.
        if (scanned.Length != TotalLength || !scanned.StartsWith(Prefix, StringComparison.Ordinal))
            return new EmbeddedBarcodeReading(BarcodeDecodeVerdict.NotThisTemplate, string.Empty, 0m, EmbeddedKind);

        var itemCode = scanned.Substring(ItemCodeOffset, ItemCodeLength);

        var rawDigits = scanned.Substring(ValueOffset, ValueLength);
        // NumberStyles.None admits digits only, so a sign, space or separator in the value field
        // is MalformedField rather than a parsed number.
        if (!long.TryParse(rawDigits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var rawValue))
            return new EmbeddedBarcodeReading(BarcodeDecodeVerdict.MalformedField, itemCode, 0m, EmbeddedKind);

        // The value field is parsed before the check digit, so a non-numeric value reads as
        // MalformedField even when the check digit is also wrong.
        if (HasCheckDigit && RequireValidCheckDigit && !CheckDigitMatches(scanned))
            return new EmbeddedBarcodeReading(BarcodeDecodeVerdict.CheckDigitMismatch, itemCode, 0m, EmbeddedKind);

        // With ValueDecimals 3, raw digits 01250 give 1.25; decimal keeps that exact, where
        // floating point could not.
        var value = rawValue / Pow10(ValueDecimals);
        return new EmbeddedBarcodeReading(BarcodeDecodeVerdict.Decoded, itemCode, value, EmbeddedKind);
    }

    /// <summary>
    /// EAN-13 check: counting from the right of the body, odd positions weigh 3, even weigh 1, and
    /// the check digit is what brings the weighted sum to a multiple of ten. Applied to every
    /// character but the last.
    /// </summary>
    private static bool CheckDigitMatches(string scanned)
    {
        var body = scanned[..^1];
        foreach (var c in body)
            if (!char.IsAsciiDigit(c))
                return false;
        if (!char.IsAsciiDigit(scanned[^1]))
            return false;

        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // Index i counts from the right of the body, so the digit next to the check digit gets
            // weight 3; for 400638133393 the sum is 89 and the check digit is 1.
            var digit = body[body.Length - 1 - i] - '0';
            sum += (i % 2 == 0) ? digit * 3 : digit;
        }
        // The outer modulo maps a sum already divisible by ten to check digit 0 rather than 10.
        return (10 - sum % 10) % 10 == scanned[^1] - '0';
    }

    private static decimal Pow10(int places)
    {
        var result = 1m;
        for (var i = 0; i < places; i++)
            result *= 10m;
        return result;
    }
}
