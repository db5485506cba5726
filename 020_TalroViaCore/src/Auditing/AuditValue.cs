using System.Buffers.Binary;
using System.Text;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;

namespace TalroVia.Core.Auditing;

/// <summary>
/// A typed, losslessly encoded before- or after-state for an audit row.
/// </summary>
/// <remarks>
/// <para>
/// A price or discount proves nothing on its own — without the currency it is
/// not money — so the value is encoded in a form that can be re-read exactly,
/// without a floating-point conversion or a decimal-text parse.
/// </para>
/// <para>
/// <b>There is deliberately no <c>FromDecimal</c>.</b> The obvious conversion
/// is the trap: it looks like an audit price and is a regression to
/// floating-point money.
/// </para>
/// <para>
/// <b>Nothing in this type knows which action owns a value.</b> It has no
/// currency inference, no sign convention, no notion of percentage — all
/// meaning lives on the action. Absence is expressed, not defaulted, so an
/// owner for whom something genuinely is absent can say so instead of filling
/// a hole.
/// </para>
/// </remarks>
public readonly struct AuditValue : IEquatable<AuditValue>
{
    /// <summary>No value — an event that had nothing on one side of the change.</summary>
    public static AuditValue Absent { get; } = new(AuditValueKind.Absent, payload: null);

    /// <summary>
    /// This stays null only for Absent and default values; every factory supplies a fresh array
    /// that nothing here hands out, so the bytes cannot change after construction.
    /// </summary>
    private readonly byte[]? payload;

    private AuditValue(AuditValueKind kind, byte[]? payload)
    {
        Kind = kind;
        this.payload = payload;
    }

    /// <summary>What this value is a value of.</summary>
    public AuditValueKind Kind { get; }

    /// <summary>A monetary amount, with the currency that makes it one.</summary>
    /// <remarks>
    /// Encoded as the scaled-unit integer plus the ASCII currency code, so the
    /// currency travels with every value.
    /// </remarks>
    public static AuditValue FromMoney(Money amount)
    {
        // Eleven bytes: the scaled units as a little-endian Int64, then the
        // three-letter ASCII currency code.
        var bytes = new byte[11];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, amount.ScaledUnits);
        // Writes one byte per character of the code starting at offset 8; a code longer than three
        // characters would overrun the eleven-byte buffer and throw.
        Encoding.ASCII.GetBytes(amount.Currency.Code.AsSpan(), bytes.AsSpan(8));
        return new AuditValue(AuditValueKind.Money, bytes);
    }

    /// <summary>A whole number — a count, a match count, a scaled integer the action documents.</summary>
    public static AuditValue FromNumber(long value)
    {
        var bytes = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        return new AuditValue(AuditValueKind.Number, bytes);
    }

    /// <summary>Text an owner can read back unchanged — not customer data, not a token, not a secret.</summary>
    public static AuditValue FromText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new AuditValue(AuditValueKind.Text, Encoding.UTF8.GetBytes(value));
    }

    /// <summary><c>true</c> or <c>false</c>, where the action says what each means.</summary>
    public static AuditValue FromFlag(bool value) => new(AuditValueKind.Flag, [value ? (byte)1 : (byte)0]);

    /// <summary>
    /// A UUIDv7 — an operator, a configuration version, a device.
    /// </summary>
    public static AuditValue FromIdentifier(Guid value)
    {
        // Sixteen bytes, in the layout the repo's Uuid7 storage writes.
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(value, bytes);
        return new AuditValue(AuditValueKind.Identifier, bytes);
    }

    /// <summary>
    /// The bytes to store or hash, tagged with which shape they are.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The raw encoding alone cannot be hashed safely: different kinds can
    /// produce the same bytes, such as a short text and a number. The leading
    /// tag byte keeps them apart.
    /// </para>
    /// <para>
    /// The tag is the <see cref="AuditValueKind"/> number, so a kind's number
    /// must never be reused once values carrying it are stored.
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// <see cref="Kind"/> is the default value. An unset kind has no agreed
    /// meaning, and silently mapping it to <c>Absent</c> would hash two
    /// different states to the same bytes while still looking intentional.
    /// </exception>
    public byte[] ToStorage()
    {
        // default(AuditValue) has kind zero and a null payload, which is why the check compares
        // against default instead of against Absent.
        if (Kind == default)
        {
            throw new InvalidOperationException(
                "A default AuditValue has no kind and cannot be stored. Use AuditValue.Absent to record that there was no value — an unset field and a deliberately absent one are different claims, and an audit entry may not blur them.");
        }

        // Absent returns null, not a tagged array, so callers of ToStorage must handle a null
        // result even though the signature says byte[].
        if (Kind == AuditValueKind.Absent)
        {
            // No value is not a zero-length value of some kind: it is zero fields.
            return null!;
        }

        // Treating null as empty keeps the tag-only layout well formed; for example, FromText("")
        // stores as a single tag byte.
        var content = payload ?? [];
        var tagged = new byte[1 + content.Length];
        // For example, FromFlag(true) stores as two bytes, the Flag kind number followed by 1.
        tagged[0] = (byte)Kind;
        content.CopyTo(tagged, 1);
        return tagged;
    }

    /// <inheritdoc/>
    public bool Equals(AuditValue other) => Kind == other.Kind
        && (payload ?? []).AsSpan().SequenceEqual(other.payload ?? []);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is AuditValue value && Equals(value);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The hash mixes the kind with the payload, matching Equals, so equal bytes of different
        // kinds usually hash apart and never compare equal.
        var hash = new HashCode();
        hash.Add(Kind);
        hash.AddBytes(payload ?? []);
        return hash.ToHashCode();
    }

    /// <summary>Compares kind and payload byte-for-byte.</summary>
    public static bool operator ==(AuditValue left, AuditValue right) => left.Equals(right);

    /// <summary>Inverse of <see cref="op_Equality"/>.</summary>
    public static bool operator !=(AuditValue left, AuditValue right) => !left.Equals(right);
}
