/*
 * Four guarded operations over store-credit vouchers: one reports the credit owed, one lists
 * vouchers with an optional single-voucher detail and redeemed total, one revokes a voucher, and
 * one edits its holder, expiry or note. Each extends GuardedOperation, supplying the permission,
 * origination class, lock behaviour and refused entity type, and implements only ExecuteAsync. The
 * revoke and edit operations check the request against a fresh Detail read at clock.Effective
 * before calling the store. They audit only when the store reports the change as applied. Refusals
 * come back as StoreCreditVoucherChange.Refused with a verdict and a zero amount rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>Reports the store credit owed to customers.</summary>
[EditionFeature(Feature.Customers)]
public sealed class ViewStoreCreditOwedOperation :
    GuardedOperation<bool, StoreCreditOwedReport>
{
    private readonly IStoreCreditOwedReader reader;

    /// <summary>
    /// The audit writer, branch and register are handed to the base class; only the reader is kept
    /// here.
    /// </summary>
    public ViewStoreCreditOwedOperation(
        IStoreCreditOwedReader reader, IAuditWriter audit, Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reader);
        this.reader = reader;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<StoreCreditOwedReport> ExecuteAsync(
        UserActor actor, bool request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The bool request is never read, and the reader call is synchronous, so the result is
        // wrapped in an already completed task.
        return Task.FromResult(reader.Read());
    }
}

/// <summary>
/// Lists the store-credit vouchers, with one voucher's detail and the amount
/// redeemed in a period when asked for.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class ViewStoreCreditVouchersOperation :
    GuardedOperation<StoreCreditVoucherQuery, StoreCreditVoucherBook>
{
    private readonly IStoreCreditVoucherStore vouchers;
    private readonly IClock clock;

    public ViewStoreCreditVouchersOperation(
        IStoreCreditVoucherStore vouchers, IClock clock, IAuditWriter audit,
        Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(vouchers);
        ArgumentNullException.ThrowIfNull(clock);
        this.vouchers = vouchers;
        this.clock = clock;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType =>
        AuditEntityType.StoreCreditVoucher;

    protected override async Task<StoreCreditVoucherBook> ExecuteAsync(
        UserActor actor, StoreCreditVoucherQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The clock is read once so that the list and the detail are both taken at the same
        // instant.
        var now = clock.Effective;
        var all = vouchers.List(now);
        // Detail is fetched only when DetailOf is set, so detail is null when no uid was asked
        // for, and also when the store finds no voucher for that uid.
        var detail = request.DetailOf is { } uid ? vouchers.Detail(uid, now) : null;

        // Opening the voucher list is audited even though nothing is written:
        // the record is that the list was opened.
        if (request.DetailOf is null)
        {
            // Only the plain list view is audited, with no entity id. The new value is the voucher
            // count; for example, 12 vouchers gives "store credit vouchers: 12".
            await AuditAsync(
                actor,
                AuditAction.CustomerLedgerViewed,
                AuditEntityType.StoreCreditVoucher,
                null,
                AuditValue.Absent,
                AuditValue.FromText(string.Create(
                    CultureInfo.InvariantCulture, $"store credit vouchers: {all.Count}")),
                cancellationToken).ConfigureAwait(false);
        }

        // Both bounds must be present; if either UsedFrom or UsedToExclusive is missing, redeemed
        // stays null and no query is made.
        Money? redeemed = request.UsedFrom is { } from && request.UsedToExclusive is { } to
            ? vouchers.RedeemedBetween(from, to)
            : null;

        return new StoreCreditVoucherBook(all, detail, redeemed);
    }
}

/// <summary>
/// Stops a store-credit note being spent.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class RevokeStoreCreditVoucherOperation :
    GuardedOperation<RevokeStoreCreditVoucher, StoreCreditVoucherChange>
{
    private readonly IStoreCreditVoucherStore vouchers;
    private readonly IClock clock;

    public RevokeStoreCreditVoucherOperation(
        IStoreCreditVoucherStore vouchers, IClock clock,
        IAuditWriter audit, Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(vouchers);
        ArgumentNullException.ThrowIfNull(clock);
        this.vouchers = vouchers;
        this.clock = clock;
    }

    protected override PermissionKey RequiredPermission => Permissions.StoreCreditManage;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType =>
        AuditEntityType.StoreCreditVoucher;

    protected override async Task<StoreCreditVoucherChange> ExecuteAsync(
        UserActor actor, RevokeStoreCreditVoucher request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The currency for the zero amount comes from the caller's ExpectedLeft, and that zero is
        // used in every refusal and as the audit's after value.
        var zero = Money.Zero(request.ExpectedLeft.Currency);
        // A null reason becomes empty, so a null, empty or whitespace-only reason is refused by
        // the next check.
        var reason = (request.Reason ?? string.Empty).Trim();

        // The reason is checked before any store read, so a blank reason is refused even for an
        // unknown voucher.
        if (reason.Length == 0)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.ReasonRequired, zero);
        }

        var current = vouchers.Detail(request.IssueUid, clock.Effective);
        if (current is null)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.Unknown, zero);
        }

        // Revoked is tested before the remaining balance, so a revoked voucher with nothing left
        // reports AlreadyRevoked, not NothingLeft.
        if (current.Voucher.Status == StoreCreditVoucherStatus.Revoked)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.AlreadyRevoked, zero);
        }

        // A balance of zero or below cannot be revoked.
        if (current.Voucher.Left.ScaledUnits <= 0)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.NothingLeft, zero);
        }

        // This guards against the voucher having moved since the caller looked. For example, the
        // caller saw 2500 scaled units but a redemption left 1800, so the result is Moved. Only
        // ScaledUnits are compared here.
        if (current.Voucher.Left.ScaledUnits != request.ExpectedLeft.ScaledUnits)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.Moved, zero);
        }

        // The trimmed reason replaces the raw one. The store can still decline, and in that case
        // the change is returned without an audit entry.
        var change = await vouchers.RevokeAsync(
            request with { Reason = reason }, actor.UserUid, cancellationToken).ConfigureAwait(false);

        // The before value is the amount the store reports in the change, and the after value is
        // zero.
        if (change.Applied)
        {
            // The audit records how much credit was stopped, and why.
            await AuditAsync(
                actor,
                AuditAction.StoreCreditVoucherRevoked,
                AuditEntityType.StoreCreditVoucher,
                request.IssueUid,
                AuditValue.FromMoney(change.Amount),
                AuditValue.FromMoney(zero),
                cancellationToken,
                reason: reason).ConfigureAwait(false);
        }

        return change;
    }
}

/// <summary>
/// Puts a store-credit note's holder, expiry, or note right.
/// </summary>
/// <remarks>
/// Needs the same permission as revoking one. The value of the note is not
/// accepted here at all.
/// </remarks>
[EditionFeature(Feature.Customers)]
public sealed class EditStoreCreditVoucherOperation :
    GuardedOperation<EditStoreCreditVoucher, StoreCreditVoucherChange>
{
    private readonly IStoreCreditVoucherStore vouchers;
    private readonly IClock clock;
    /// <summary>
    /// The edit request carries no money, so the currency for refusal amounts is fixed when the
    /// operation is constructed.
    /// </summary>
    private readonly Currency currency;

    public EditStoreCreditVoucherOperation(
        IStoreCreditVoucherStore vouchers, IClock clock, Currency currency,
        IAuditWriter audit, Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(vouchers);
        ArgumentNullException.ThrowIfNull(clock);
        this.vouchers = vouchers;
        this.clock = clock;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.StoreCreditManage;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType =>
        AuditEntityType.StoreCreditVoucher;

    protected override async Task<StoreCreditVoucherChange> ExecuteAsync(
        UserActor actor, EditStoreCreditVoucher request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var zero = Money.Zero(currency);
        var reason = (request.Reason ?? string.Empty).Trim();
        // The note is trimmed, and null becomes empty, so the comparison below and the stored
        // value both use the trimmed text.
        var note = (request.Note ?? string.Empty).Trim();

        var now = clock.Effective;
        var current = vouchers.Detail(request.IssueUid, now);

        // Unlike revoke, this operation checks that the voucher exists and is not revoked before
        // it checks the reason, so an unknown uid with a blank reason reports Unknown.
        if (current is null)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.Unknown, zero);
        }

        if (current.Voucher.Status == StoreCreditVoucherStatus.Revoked)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.AlreadyRevoked, zero);
        }

        if (reason.Length == 0)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.ReasonRequired, zero);
        }

        // A new expiry must be strictly later than now, so an expiry equal to now is refused. A
        // null expiry passes, and Profile records it as "never".
        if (request.ExpiresAtUtc is { } ends && ends <= now)
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.ExpiryInPast, zero);
        }

        // The holder and expiry are compared with ==, and the note is compared ordinally against
        // the trimmed note, so a difference only in surrounding whitespace counts as no change.
        var existing = current.Voucher;

        // A change that changes nothing is refused as such rather than
        // writing a row for an edit that was not worth making.
        if (existing.HolderUid == request.HolderUid
            && existing.ExpiresAtUtc == request.ExpiresAtUtc
            && string.Equals(existing.Note, note, StringComparison.Ordinal))
        {
            return StoreCreditVoucherChange.Refused(
                StoreCreditVoucherVerdict.NothingChanged, zero);
        }

        // The store receives the same trimmed note and reason that were used for the no-change
        // check and for the audit text.
        var change = await vouchers.EditAsync(
            request with { Note = note, Reason = reason }, actor.UserUid, cancellationToken).ConfigureAwait(false);

        // Both profiles are built from values in hand: the before profile from the voucher read
        // earlier, and the after profile from the request, not from the store's result.
        if (change.Applied)
        {
            // The audit records the holder, expiry and note before and after.
            await AuditAsync(
                actor,
                AuditAction.StoreCreditVoucherEdited,
                AuditEntityType.StoreCreditVoucher,
                request.IssueUid,
                AuditValue.FromText(Profile(existing.HolderUid, existing.ExpiresAtUtc, existing.Note)),
                AuditValue.FromText(Profile(request.HolderUid, request.ExpiresAtUtc, note)),
                cancellationToken,
                reason: reason).ConfigureAwait(false);
        }

        return change;
    }

    /// <summary>
    /// The profile is built with the invariant culture, with the holder in D format and the expiry
    /// as a round-trip "O" UTC timestamp. A null expiry gives text ending "ends=never; note=gift"
    /// for the note "gift".
    /// </summary>
    private static string Profile(Guid holder, DateTimeOffset? ends, string note) =>
        string.Create(CultureInfo.InvariantCulture,
            $"holder={holder:D}; ends={(ends is { } at ? at.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) : "never")}; note={note}");
}
