using System;
using System.Runtime.CompilerServices;

namespace TalroVia.Core.Monetary;

/// <summary>
/// A monetary unit: an ISO 4217 alphabetic code with its natural precision.
/// </summary>
/// <remarks>
/// The code is an arbitrary ISO 4217 letter sequence, not a closed enum, so the type
/// can hold KWD (three decimals), ISK (zero) or any other code.
/// </remarks>
public readonly struct Currency : IEquatable<Currency>
{
    /// <summary>
    /// The largest number of decimal places <see cref="Create"/> accepts.
    /// </summary>
    public const int MaximumDecimalPlaces = 4;

    /// <summary>
    /// Null only in a default instance, since Create always passes a three-letter string; Code,
    /// DecimalPlaces and IsSpecified all key off this field rather than a separate flag.
    /// </summary>
    private readonly string? _code;
    private readonly int _decimalPlaces;

    private Currency(string code, int decimalPlaces)
    {
        _code = code;
        _decimalPlaces = decimalPlaces;
    }

    /// <summary>
    /// The Pakistani rupee, with two decimal places. This is a convenience, not a
    /// singleton: it compares equal to <c>Currency.Create("PKR", 2)</c>.
    /// </summary>
    public static Currency Pkr { get; } = new("PKR", 2);

    /// <summary>
    /// Whether <paramref name="minorUnits"/> is one of the tradeable minor-unit
    /// amounts: <c>0</c>, <c>2</c> or <c>3</c>.
    /// </summary>
    public static bool IsTradeableMinorUnits(long minorUnits) => minorUnits is 0 or 2 or 3;

    /// <summary>
    /// Whether <paramref name="code"/> is an ISO 4217 alphabetic code: exactly three
    /// ASCII letters, any case. Null, empty, padded, non-ASCII and 2- or 4-letter
    /// inputs are rejected without consulting any culture-specific classification.
    /// </summary>
    public static bool IsIsoCode(string? code) =>
        code is { Length: 3 }
        && char.IsAsciiLetter(code[0]) && char.IsAsciiLetter(code[1]) && char.IsAsciiLetter(code[2]);

    /// <summary>
    /// The uppercased ISO 4217 alphabetic code.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The currency was never specified: it came from <c>default(Currency)</c> or
    /// <c>default(Money)</c>.
    /// </exception>
    public string Code => _code ?? throw NotSpecified();

    /// <summary>
    /// The number of decimal places the currency's minor unit carries.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The currency was never specified (<c>default(Currency)</c> or
    /// <c>default(Money)</c>); see <see cref="Code"/>.
    /// </exception>
    public int DecimalPlaces => _code is null ? throw NotSpecified() : _decimalPlaces;

    /// <summary>
    /// Whether this instance was produced by a constructor rather than from
    /// <c>default(Currency)</c> or <c>default(Money)</c>. False means reading
    /// <see cref="Code"/> and <see cref="DecimalPlaces"/> throws.
    /// </summary>
    public bool IsSpecified => _code is not null;

    /// <summary>
    /// Creates a currency, uppercasing the code into the canonical comparison form.
    /// </summary>
    /// <param name="code">An ISO 4217 alphabetic code: exactly three ASCII letters.</param>
    /// <param name="decimalPlaces">
    /// How many decimal places the currency's minor unit carries — two for PKR and USD,
    /// zero for JPY, and so on. A negative count and a count above
    /// <see cref="MaximumDecimalPlaces"/> are rejected.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="code"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="decimalPlaces"/> is negative or exceeds <see cref="MaximumDecimalPlaces"/>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="code"/> is not exactly three ASCII letters.
    /// </exception>
    public static Currency Create(string code, int decimalPlaces)
    {
        // Null gets ArgumentNullException ahead of the range checks, so a null code with a bad
        // precision reports the null.
        ArgumentNullException.ThrowIfNull(code);
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);
        // The upper bound keeps SmallestUnit within four divisions; at the limit it returns
        // 0.0001.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimalPlaces, MaximumDecimalPlaces);
        // Length is checked before the letters so a long input fails at once instead of partway
        // through the loop.
        if (code.Length != 3)
        {
            throw new ArgumentException(
                FormattableString.Invariant(
                    $"An ISO 4217 alphabetic code is three letters; received '{code}'."),
                nameof(code));
        }

        // Three chars on the stack: the only allocation is the final string, and the length check
        // above guarantees the span is filled completely.
        Span<char> upper = stackalloc char[3];
        for (var i = 0; i < 3; i++)
        {
            var one = code[i];
            // IsAsciiLetter rejects accented and other non-ASCII letters that char.IsLetter would
            // accept, so the stored code is always A–Z.
            if (!char.IsAsciiLetter(one))
            {
                throw new ArgumentException(
                    FormattableString.Invariant(
                        $"An ISO 4217 alphabetic code is three ASCII letters; received '{code}'."),
                    nameof(code));
            }

            // Uppercasing here makes Create("pkr", 2) equal to Pkr under the ordinal comparison in
            // Equals, and gives both the same hash code.
            upper[i] = char.ToUpperInvariant(one);
        }

        return new Currency(new string(upper), decimalPlaces);
    }

    /// <summary>Value equality; see <see cref="Equals(Currency)"/>.</summary>
    public static bool operator ==(Currency left, Currency right) => left.Equals(right);

    /// <summary>Value inequality; see <see cref="Equals(Currency)"/>.</summary>
    public static bool operator !=(Currency left, Currency right) => !left.Equals(right);

    /// <summary>
    /// Returned rather than thrown so it can sit in a throw expression inside the expression-bodied
    /// Code and DecimalPlaces getters.
    /// </summary>
    private static InvalidOperationException NotSpecified() => new(
        "The currency is unspecified. A default(Currency) or default(Money) never " +
        "passed a constructor and has no ISO code or precision; construct one with " +
        "Currency.Create or Money.Zero.");

    /// <summary>
    /// Currency identity is the uppercased code and the decimal places together: the
    /// same code with a different precision is a different value object.
    /// </summary>
    public bool Equals(Currency other) =>
        string.Equals(_code, other._code, StringComparison.Ordinal) && _decimalPlaces == other._decimalPlaces;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is Currency other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(_code, _decimalPlaces);

    /// <inheritdoc/>
    public override string ToString() => _code ?? "(unspecified)";

    /// <summary>
    /// The value of one minor unit: <c>1 / 10^DecimalPlaces</c> — one hundredth for
    /// PKR, one thousandth for KWD, one for a zero-decimal currency.
    /// </summary>
    public decimal SmallestUnit()
    {
        // Reading the property rather than the field makes a default instance throw here instead
        // of returning 1.
        var places = DecimalPlaces;
        var unit = 1m;
        for (var i = 0; i < places; i++)
        {
            // Repeated division by ten stays exact in decimal: for two places 1 becomes 0.1 and
            // then 0.01; for zero places the loop never runs and the result is 1.
            unit /= 10;
        }

        return unit;
    }
}
