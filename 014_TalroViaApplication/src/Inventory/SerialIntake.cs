using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>One serialised unit as typed against one receipt header.</summary>
/// <param name="SerialNo">The serial (IMEI) the sticker carries. Required.</param>
/// <param name="Imei2">The second IMEI, when the handset has one. Dual-SIM models are common; <paramref name="SerialNo" /> stays the primary, and an empty or repeated value is simply not stored rather than a failure.</param>
/// <param name="SellingPrice">What it will be <i>sold</i> for, when known now.</param>
/// <param name="BatteryHealthPercent">0–100; a refurbished unit is value-graded on battery health.</param>
/// <param name="BatteryCycleCount">Charge cycles on the battery, for the same grading.</param>
/// <param name="ConditionNote">Free-text condition note. No policy over its shape; empty is a valid value.</param>
[EditionFeature(Feature.GeneralProduct)]
public readonly record struct SerialIntakeLine(
    string SerialNo,
    string Imei2 = "",
    Money? SellingPrice = null,
    int? BatteryHealthPercent = null,
    int? BatteryCycleCount = null,
    string ConditionNote = "")
{
    /// <summary>Lower the row to what the unit table stores; does not write.</summary>
    /// <param name="productUid">The serialised product every unit on this receipt is of.</param>
    public DeviceIntakeRow ToRow(Guid productUid)
    {
        // A null or blank serial still builds a row, but with an empty code list; the store, not
        // this method, has to refuse it.
        var primary = (SerialNo ?? string.Empty).Trim();
        var codes = new List<DeviceCode>(1)
        {
            new(
                DeviceCodes.Canonical(DeviceCodes.KindOf(primary), primary),
                DeviceCodes.KindOf(primary)),
        };

        // Accept the second IMEI pasted as "imei1,imei2" — a scanner echoes
        // a dual-SIM pair as one string — and drop any code that repeats the
        // primary: `SerialNo` stays the unit's identity.
        foreach (var candidate in (Imei2 ?? string.Empty).Split(','))
        {
            var second = candidate.Trim();
            if (second.Length == 0)
            {
                continue;
            }

            // The second code is always canonicalised as an IMEI, so the duplicate check compares
            // canonical forms: "123, 123" pasted after a primary of 123 adds nothing.
            var secondCode = DeviceCodes.Canonical(DeviceCodeKind.Imei, second);
            // Every code already kept is checked for repeats, so two equal entries in the pasted
            // list are added once.
            if (!codes.Any(c => string.Equals(secondCode, c.Code, StringComparison.Ordinal)))
            {
                codes.Add(new DeviceCode(secondCode, DeviceCodeKind.Imei));
            }
        }

        // Condition and the row's cost are always null from a typed line; the receipt's cost
        // travels on the header instead.
        return new DeviceIntakeRow(
            ProductUid: productUid,
            Codes: primary.Length == 0 ? [] : codes,
            Condition: null,
            SellingPrice: SellingPrice,
            Cost: null,
            BatteryHealthPercent: BatteryHealthPercent,
            BatteryCycleCount: BatteryCycleCount,
            ConditionNote: ConditionNote ?? string.Empty);
    }
}

/// <summary>
/// One header for a receipt of serialised units, in which every unit is
/// also recorded.
/// </summary>
/// <param name="ClientKey">
/// Minted once and reused on every resubmission, so a network retry <i>or a
/// second terminal racing the first</i> finds the document already written
/// and is answered with that document rather than a refusal.
/// </param>
/// <param name="LocationUid">
/// The store location that physical stock lands in — because a
/// <i>serialised</i> receipt carries no quantity, <c>LocationUid</c> is
/// the one thing on the header that says <i>where</i>.
/// </param>
/// <param name="Rows">One unit each.</param>
/// <param name="ReceivedCost">
/// What <i>this receipt</i> paid per unit — the receipt's own fact.
/// </param>
/// <param name="SupplierUid">Who it was received from, or <see langword="null" /> — an anonymous receipt.</param>
/// <param name="Reason">The movement reason of the receipt. Defaults to <see cref="MovementReason.PurchaseReceipt" />.</param>
/// <param name="Note">Free reference, e.g. a supplier invoice number. No policy over its shape.</param>
[EditionFeature(Feature.GeneralProduct)]
public sealed record SerialIntake(
    Guid ClientKey,
    Guid LocationUid,
    IReadOnlyList<DeviceIntakeRow> Rows,
    Money? ReceivedCost = null,
    Guid? SupplierUid = null,
    MovementReason Reason = MovementReason.PurchaseReceipt,
    string Note = "")
{
    /// <summary>Lower the form to the use case's typed input; does not write.</summary>
    /// <param name="ProductUid">The serialised product every unit is of.</param>
    public static SerialIntake From(
        Guid ClientKey,
        Guid LocationUid,
        IReadOnlyList<SerialIntakeLine> Lines,
        Guid ProductUid,
        Money? ReceivedCost = null,
        Guid? SupplierUid = null,
        MovementReason Reason = MovementReason.PurchaseReceipt,
        string Note = "")
    {
        // Lines must not be null, but an empty list is accepted and gives a receipt with no rows.
        ArgumentNullException.ThrowIfNull(Lines);

        return new SerialIntake(
            ClientKey,
            LocationUid,
            Lines.Select(line => line.ToRow(ProductUid)).ToArray(),
            ReceivedCost,
            SupplierUid,
            Reason,
            Note);
    }
}

/// <summary>
/// The result of serialised intake.
/// </summary>
[EditionFeature(Feature.GeneralProduct)]
public sealed record SerialIntakeOutcome(
    SerialIntakeVerdict Verdict,
    IReadOnlyList<SerialLineResult> Lines,
    Guid DocumentUid = default,
    string DocumentNumber = "",
    bool Replayed = false)
{
    /// <summary>
    /// <see langword="true" /> only when <see cref="Verdict" /> is
    /// <see cref="SerialIntakeVerdict.Registered" />; a receipt is never
    /// partially registered.
    /// </summary>
    public bool Registered => Verdict == SerialIntakeVerdict.Registered;

    /// <summary>
    /// A refusal carries no line results and the default document uid and empty number, so nothing
    /// on it points to a written document.
    /// </summary>
    internal static SerialIntakeOutcome Refused(SerialIntakeVerdict verdict) =>
        new(verdict, Array.Empty<SerialLineResult>());
}
