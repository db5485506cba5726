/*
 * Immutable records describe a store credit voucher, the entries recorded against it, and a detail
 * view pairing the two; all three are tagged with the StoreCredit edition feature.
 */
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>
/// OverRedeemed defaults to null and may be omitted; the other Money amounts are required.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public sealed record StoreCreditVoucher(
    Guid IssueUid,
    string Number,
    Guid HolderUid,
    Money Issued,
    Money Redeemed,
    Money Released,
    Money Left,
    DateTimeOffset IssuedAtUtc,
    DateOnly IssuedOn,
    Guid IssuedByUid,
    DateTimeOffset? ExpiresAtUtc,
    string Note,
    StoreCreditVoucherStatus Status,
    Money? OverRedeemed = null);

/// <summary>
/// Before and after fields for expiry and holder, plus the note after, show what each entry
/// changed.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public sealed record StoreCreditVoucherEntry(
    Guid Uid,
    DateTimeOffset At,
    StoreCreditDirection Kind,
    Money Amount,
    string Document,
    Guid UserUid,
    string Reason,
    DateTimeOffset? ExpiresBefore,
    DateTimeOffset? ExpiresAfter,
    Guid HolderBefore,
    Guid HolderAfter,
    string NoteAfter);

[EditionFeature(Feature.StoreCredit)]
public sealed record StoreCreditVoucherDetail(
    StoreCreditVoucher Voucher,
    IReadOnlyList<StoreCreditVoucherEntry> Entries);
