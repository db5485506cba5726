using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Settings;

/// <summary>Which of a value's shapes it is. The stored numbers are part of it.</summary>
public enum SettingValueKind
{
    /// <remarks>Distinct from "not present" on purpose: see <see cref="SettingValue"/>.</remarks>
    None = 0,

    /// <summary>A yes-or-no.</summary>
    Flag = 1,

    /// <summary>A whole number, for anything not held as money.</summary>
    Number = 2,

    /// <summary>A string of text.</summary>
    Text = 3,

    /// <summary>
    /// A monetary amount, carrying the currency it is in because a bare scaled value is not money
    /// at all.
    /// </summary>
    Money = 4
}

/// <summary>
/// A setting's value, as a thing the service returns — one shape for every kind of value a setting
/// can hold.
/// </summary>
/// <remarks>
/// <para>
/// Tagged shapes rather than one <c>object</c> box because a box can be read back wrong in a way the
/// compiler cannot see: box a <see cref="Money"/> and read it back in the wrong currency, or a
/// number as text.
/// </para>
/// <para>
/// <see cref="SettingValueKind.None"/> is what a default value holds when there is nothing to
/// report. Keeping it in the shape means a caller that did not expect a value finds out, instead of
/// the error being carried somewhere that is not the call.
/// </para>
/// </remarks>
public readonly record struct SettingValue : IEquatable<SettingValue>
{
    /// <summary>
    /// Private so every value comes through a factory or FromStorage, which pair each kind with the
    /// fields it needs; a default instance is the only way to get None, with Number zero and Text
    /// null.
    /// </summary>
    private SettingValue(SettingValueKind kind, long number, string? text)
    {
        Kind = kind;
        Number = number;
        Text = text;
    }

    /// <summary>
    /// Set only by the constructor, so a value's kind never changes after it is built.
    /// </summary>
    public SettingValueKind Kind { get; }

    /// <summary>
    /// Holds a <see cref="SettingValueKind.Flag"/> (0/1), a <see cref="SettingValueKind.Number"/>, or a
    /// <see cref="SettingValueKind.Money"/> in scaled units — never money without <see cref="Text"/> alongside it.
    /// </summary>
    public long Number { get; }

    /// <summary>Holds a <see cref="SettingValueKind.Text"/>, or for <see cref="SettingValueKind.Money"/> the currency code.</summary>
    public string? Text { get; }

    /// <summary>
    /// False for <see cref="SettingValueKind.None"/>, which a caller should read as "nothing was
    /// available" rather than building a value out of the fields — they are zero and null.
    /// </summary>
    public bool IsPresent => Kind != SettingValueKind.None;

    /// <summary>
    /// A flag is stored as exactly 0 or 1; FromStorage rejects any other number for this kind, and
    /// AsFlag reads only 1 as true.
    /// </summary>
    public static SettingValue FromFlag(bool value) => new(SettingValueKind.Flag, value ? 1 : 0, null);
    public static SettingValue FromNumber(long value) =>
        new(SettingValueKind.Number, value, null);
    /// <summary>
    /// Text must not be null, because AsText and ToAuditValue treat a null Text under this kind as
    /// unreadable rather than as empty text.
    /// </summary>
    public static SettingValue FromText(string value) =>
        new(SettingValueKind.Text, 0, value ?? throw new ArgumentNullException(nameof(value)));

    /// <remarks>
    /// Stores the currency code as well as the amount — a bare scaled value is not money.
    /// </remarks>
    public static SettingValue FromMoney(Money value) => new(SettingValueKind.Money, value.ScaledUnits, value.Currency.Code);

    /// <summary>
    /// Reassembles a value from the three columns a store row holds.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="kind"/> is deliberately a bare <see cref="int"/> and not a
    /// <see cref="SettingValueKind"/>: the storage layer writes a small integer, so this has to be
    /// told the raw integer and parse it itself.
    /// </para>
    /// <para>
    /// An unrecognised kind throws rather than defaulting to <see cref="SettingValueKind.None"/>: a
    /// datastore written by a newer build can carry one, and reading it as "no value" would quietly
    /// serve the default over it.
    /// </para>
    /// </remarks>
    public static SettingValue FromStorage(int kind, long number, string? text) =>
        kind switch
        {
            (int)SettingValueKind.Flag when number is 0 or 1 => FromFlag(number == 1),
            (int)SettingValueKind.Number => FromNumber(number),
            (int)SettingValueKind.Text when text != null => FromText(text),
            (int)SettingValueKind.Money when text != null => new SettingValue(SettingValueKind.Money, number, text),
            (int)SettingValueKind.Flag or (int)SettingValueKind.Money or (int)SettingValueKind.Text =>
                throw new ArgumentException(
                    $"A stored setting of kind {kind} does not carry the columns that kind requires. A value whose halves contradict its tag cannot be decoded, and guessing which half is right would put an invented configuration in front of a shop.",
                    nameof(kind)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "A stored setting declares a kind this build does not know. A datastore written by a newer version can hold one, and the safe reading of a value nothing can describe is none (§6.6).")
        };

    /// <summary>
    /// Reads a flag — or throws, naming the kind mismatch. <see cref="Kind"/> belongs with the
    /// declaration, so a flag read back as a number is not a value conversion to absorb with a
    /// default: it is the definition and the stored row disagreeing, which is a defect.
    /// </summary>
    public bool AsFlag()
    {
        // A None value fails here too, so an absent setting is never read as false.
        if (Kind != SettingValueKind.Flag) throw WrongKind(SettingValueKind.Flag);
        return Number == 1;
    }

    /// <summary>Reads a number — see <see cref="AsFlag"/> on why a mismatch throws instead of converting.</summary>
    public long AsNumber()
    {
        if (Kind != SettingValueKind.Number) throw WrongKind(SettingValueKind.Number);
        return Number;
    }

    /// <summary>Reads text — see <see cref="AsFlag"/> on why a mismatch throws instead of converting.</summary>
    public string AsText()
    {
        // The null check matters for a default-constructed value whose kind was forged elsewhere;
        // under the factories a Text kind always has text.
        if (Kind != SettingValueKind.Text || Text is null) throw WrongKind(SettingValueKind.Text);
        return Text;
    }

    /// <summary>
    /// Reads money — throwing when the value is not money or is in a currency other than
    /// <paramref name="currency"/>.
    /// </summary>
    /// <remarks>
    /// Re-expressing it in another currency would be an arithmetic decision this method is not
    /// permitted to make, so the settings have to be read under the currency they were written in.
    /// </remarks>
    public Money AsMoney(Currency currency)
    {
        // Money needs both halves: the scaled amount in Number and the currency code in Text.
        if (Kind != SettingValueKind.Money || Text is null) throw WrongKind(SettingValueKind.Money);
        // Ordinal comparison, so "usd" and "USD" count as different codes; the match must be exact
        // to the stored code.
        if (!string.Equals(Text, currency.Code, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"This setting holds an amount in '{Text}' and was read as '{currency.Code}'. Converting it would move money at a rate nobody supplied; the value has to be re-entered in the current currency instead.");
        }
        // The amount is rebuilt in the caller's currency object, which has just been checked to
        // carry the same code as the stored one.
        return Money.FromScaledUnits(Number, currency);
    }

    /// <summary>
    /// Renders this for the audit ledger, which records a setting's before and after as an
    /// <see cref="TalroVia.Core.Auditing.AuditValue"/> and not a <c>string</c>.
    /// </summary>
    public AuditValue ToAuditValue() =>
        Kind switch
        {
            SettingValueKind.Flag => AuditValue.FromFlag(Number == 1),
            SettingValueKind.Number => AuditValue.FromNumber(Number),
            SettingValueKind.Text when Text is not null => AuditValue.FromText(Text),
            SettingValueKind.Money when Text is not null => AuditValue.FromMoney(
                Money.FromScaledUnits(Number, Currency.Create(Text, 4))),
            _ => throw new InvalidOperationException(
                "A default SettingValue has no kind and cannot be audited. X-AUD-02's before and after values must say what they are; an untagged one is unreadable by whoever is settling the dispute it exists for.")
        };

    /// <summary>
    /// Built, not thrown, here so each caller's throw statement shows at the call site and the
    /// message names both the stored and the requested kind.
    /// </summary>
    private InvalidOperationException WrongKind(SettingValueKind expected) =>
        new($"This setting value is {Kind} and was read as {expected}. The kind comes from the definition, so a mismatch means the definition and the stored row disagree — which is a defect, not a value to coerce.");
}
