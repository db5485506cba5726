using TalroVia.Application.Printing;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The folds a narrated origin pays before anything is FINALISED — the pure shaping
/// one mind shares between the core (the preview's lines and settlement, at its own wording, and
/// the held outcome's reprint) and the devices: the DESKTOP's void feedback, and the MOBILE's held
/// frame, which finalises what the core carries the way a reprint re-finalises a past print.
/// One mapping, so the line rows a carried return refuses and the lines it records are
/// the same lines.
/// </summary>
public static class ReturnedGoods
{
    /// <summary>
    /// <paramref name="document"/>'s returned lines, as the receipt's printed rows, with
    /// <paramref name="settlement"/>'s tenders: every tender keeps its identity.
    /// </summary>
    /// <param name="document">The fully read return.</param>
    /// <param name="settlement">Its tenders, in the order they were given.</param>
    /// <returns>The two folds.</returns>
    public static FinalisedReturnedGoods Of(
        ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(settlement);

        // The sale's invoice number is its printed reference number.
        var saleNumber = document.SaleNumber;

        // One receipt row per returned line, in document order; an empty return gives no rows.
        var lines = new List<FinalisedReceiptLine>();
        // Only name, quantity, unit price, gross and pack come from the line; every other column
        // is left empty or null.
        lines.AddRange(document.Lines.Select(line => new FinalisedReceiptLine(
            line.ProductName,
            null,
            line.Quantity,
            line.UnitPrice,
            line.Gross,
            "",
            "",
            "",
            "",
            null,
            null,
            line.InPack,
            null,
            "",
            null,
            "",
            null,
            null,
            null,
            null,
            null,
            null)));

        var total = document.Total;
        // The amount settled to khata travels as the collected figure, beside the total.
        var collected = document.SettledToKhata;
        var tenders = new List<FinalisedReceiptPayment>();
        // Each tender keeps its method id as text and its name, so two tenders of one method stay
        // separate rows.
        tenders.AddRange(settlement.Select(row => new FinalisedReceiptPayment(
            row.MethodUid.ToString(), row.MethodName, row.Amount, false, false)));

        return new(saleNumber, lines, total, collected, tenders);
    }
}

/// <summary>
/// How the returned unit stands after an outcome — <see cref="ReturnedGoods.Of"/>'s twin for SERIAL lines:
/// one restocked unit returns to its shelf, one disposition states where it stays.
/// Refunds and authority never ask the stock side.
/// </summary>
public static class ReturnedUnitState
{
    /// <summary>The serialized consequence of one returned unit's outcome.</summary>
    /// <param name="restocked">Whether the sale's unit returned to saleable stock.</param>
    /// <param name="disposition">The outcome's disposition.</param>
    /// <returns>The serial state to move the unit to.</returns>
    public static SerialState For(bool restocked, ReturnDisposition disposition) =>
        restocked && disposition is ReturnDisposition.Sellable
            ? SerialState.InStock
            : restocked
                ? SerialState.ToCheck
                : SerialState.WrittenOff;

    /// <summary>The serialized consequence when the authority-only and wastage axes offer no restock.</summary>
    /// <param name="disposition">The outcome's disposition.</param>
    /// <returns>The serial state to move the unit to.</returns>
    public static SerialState For(ReturnDisposition disposition) =>
        For(restocked: disposition != ReturnDisposition.WriteOff, disposition);
}
