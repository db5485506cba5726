using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Payments;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Stores;
using SQLitePCL;

// PaymentRows builds the payment rows of one fixed action: a paid
// finalisation writes a payment record for each tender, keyed to the sale by
// the trusted committed header rather than the wire. The rows ride inside the
// same transaction as the sale, the stock and the serial movements, so a
// tender cannot survive an abandoned horizon or a refusal any more than the
// stock it pays for can. Execution entitlements are checked before the
// action begins.

namespace TalroVia.Persistence.Payments;

/// <summary>
/// Builds the trusted payment-row list of a finalisation. Public because the
/// Application-layer caller must supply them: <see cref="SaleFinalizer"/>
/// refuses a paid action whose rows it is not handed, and the host
/// adapter is the single supplier. Carries no permission of its own -
/// the sale's invocation gate and the list's own, checked in that order, are
/// the wall. No execution entitlement is checked here; this
/// pure row builder is a helper reached only from entitled actions - recording
/// a finalised sale's tenders and building a refunded return's negation - so
/// the entitlement check lives at those actions, before they begin.
/// </summary>
[TalroVia.Core.Capabilities.NoEntitlementCheck("LIC-ENT-004, PC-14")]
public static class PaymentRows
{
    /// <summary>Builds the trusted payment rows of one paid action: one row per
    /// client-ordered tender, each with a fresh row identity from the
    /// caller's generator and the device ordinal of the machine that recorded
    /// it - every other column stamped verbatim from the accepted tender. Trusted
    /// writer plumbing reached only from entitled actions - recording a finalised
    /// sale's tenders and building a refunded return's negation - so it checks no
    /// permission of its own beyond the parent write's and no execution entitlement.
    /// The caller must hand the result to
    /// <see cref="SaleFinalizer"/>: a trusted action's reconciling send refuses
    /// zero payment rows outright rather than writing an unpaid sale.</summary>
    /// <param name="saleUid">The trusted local identity of the sale the
    /// tenders belong to, from the committed header rather than the wire.</param>
    /// <param name="tenders">The accepted payment lines, in send order.</param>
    /// <param name="ids">The identity generator the row identities come from,
    /// the caller's own rather than ambient storage.</param>
    /// <param name="deviceOrdinal">The recording machine's registered
    /// ordinal, carried from the accepted context.</param>
    public static IReadOnlyList<TalroVia.Persistence.Finalisation.FinalisationRow> For(
        System.Guid saleUid,
        IReadOnlyList<PaymentLine> tenders,
        IIdGenerator ids,
        int deviceOrdinal)
    {
        // The sale identity is a value type and is not checked; only the list and the generator
        // can be null.
        System.ArgumentNullException.ThrowIfNull(tenders);
        System.ArgumentNullException.ThrowIfNull(ids);

        // The list is sized to the tender count, so an empty tender list yields an empty row list,
        // which the finalizer refuses rather than writing an unpaid sale.
        var rows = new List<TalroVia.Persistence.Finalisation.FinalisationRow>(tenders.Count);
        foreach (var tender in tenders)
        {
            // A fresh row identity per tender, from the caller's own generator
            // rather than a placeholder.
            rows.Add(Row(saleUid, tender, ids.NewId(), deviceOrdinal));
        }
        return rows;
    }

    // One payment row from the column-ordered list. The unsynced flags are not
    // set here: the replay enqueue stamps the whole payment set sync-pending on
    // the finalise path (SaleFinalizer).
    private static TalroVia.Persistence.Finalisation.FinalisationRow Row(
        System.Guid saleUid, PaymentLine tender, System.Guid rowUid, int deviceOrdinal)
        => new(Insert, statement =>
        {
            // The parameter numbers here must match the position of each name in Columns,
            // one-based; reordering or inserting a column there without shifting these bindings
            // writes values into the wrong columns.
            SecurityRowStamp.BindUid(statement, 1, rowUid);
            SecurityRowStamp.BindUid(statement, 2, saleUid);
            raw.sqlite3_bind_int(statement, 3, tender.LineNo);
            SecurityRowStamp.BindUid(statement, 4, tender.MethodUid);
            raw.sqlite3_bind_text(statement, 5, tender.MethodName);
            // The method class is stored as its underlying integer, so renumbering that enum
            // changes the meaning of rows already saved.
            raw.sqlite3_bind_int(statement, 6, (int)tender.MethodClass);
            // Money columns hold scaled integer units, matching the _e4 suffix on their column
            // names, so no floating-point value reaches the database.
            raw.sqlite3_bind_int64(statement, 7, tender.Amount.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 8, tender.Tendered.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 9, tender.Change.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 10, tender.ChangeRoundOff.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 11, tender.Surcharge.ScaledUnits);
            raw.sqlite3_bind_text(statement, 12, tender.Reference);
            raw.sqlite3_bind_int(statement, 13, tender.AccountCode);
            raw.sqlite3_bind_text(statement, 14, tender.CurrencyCode);
            SecurityRowStamp.BindUid(statement, 15, tender.UserUid);
            SecurityRowStamp.BindUid(statement, 16, tender.ApproverUid);
            raw.sqlite3_bind_text(statement, 17, tender.Note);
            // The device ordinal comes from the caller, not the tender, so every row of one action
            // carries the same machine.
            raw.sqlite3_bind_int(statement, 18, deviceOrdinal);
            // The finance account the tender settles into, when one is named.
            TalroVia.Persistence.Stores.CatalogRead.BindNullableUid(statement, 19, tender.AccountUid);
        });

    // The payment-row column order, one definition the SQL and the binder share
    // account_uid is the finance account the tender settled into;
    // a tender naming none stores null.
    internal static readonly string[] Columns =
    [
        "uid", "sale_uid", "line_no",
        "method_uid", "method_name", "method_class",
        "amount_e4", "tendered_e4", "change_e4", "change_round_off_e4", "surcharge_e4",
        "reference", "account_code", "currency_code",
        "user_uid", "approver_uid", "note", "device_ordinal", "account_uid",
    ];

    /// <summary>
    /// Built once per type from Columns, so the placeholder count always equals the column count:
    /// nineteen names give ?1 through ?19.
    /// </summary>
    private static readonly string Insert = BuildInsert();

    private static string BuildInsert()
    {
        var parameters = string.Join(", ",
            Columns.Select((_, index) => $"?{index + 1}"));
        // Invariant formatting keeps the generated SQL independent of the current culture.
        return System.FormattableString.Invariant(
            $"INSERT INTO payment ({string.Join(", ", Columns)}) VALUES ({parameters});");
    }
}
