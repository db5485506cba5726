using System.Runtime.CompilerServices;
using TalroVia.Application.Customers;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Everything the store-credit vouchers screen needs from outside itself.
/// </summary>
[EditionFeature(Feature.StoreCreditVouchers)]
public sealed record StoreCreditVouchersServices(
    ViewStoreCreditVouchersOperation View,
    EditStoreCreditVoucherOperation Edit,
    RevokeStoreCreditVoucherOperation Revoke,
    Func<string, VoucherScan> Scan,
    Func<Guid, VoucherHolder> HolderOf,
    Func<IReadOnlyList<VoucherHolder>> Holders,
    Func<StoreCreditVoucher, string> QrPayloadOf,
    Func<string, MonochromeBitmap> QrPicture,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IActorSource Actors,
    IPermissionSet Permissions,
    Func<Guid, string> NameOf,
    Func<DateTimeOffset> Now,
    Func<DateOnly> Today,
    Func<DateOnly, DateOnly, (DateTimeOffset From, DateTimeOffset Before)> Bounds,
    Func<DateTimeOffset, DateOnly> LastDayOf,
    Func<DateOnly, DateTimeOffset> EndsAfter,
    Currency Currency)
{
    /// <summary>
    /// Optional, and null unless set in an object initialiser, so every use has to allow for null.
    /// Because it is not a constructor parameter, Deconstruct leaves it out, but record equality
    /// and with-expressions still include it.
    /// </summary>
    public VoucherDocuments? Documents { get; init; }

    /// <summary>
    /// Optional in the same way, and null when no notifier is supplied; init-only, so it cannot
    /// change once the record is built.
    /// </summary>
    public INotifier? Notifier { get; init; }

    /// <summary>
    /// Optional and init-only like the members above; it is null when no draft guarding is
    /// supplied.
    /// </summary>
    public DraftLeaveGuard? DraftLeave { get; init; }

    /// <summary>
    /// What rings when a voucher is produced.
    /// </summary>
    public ScanSoundCoordinator? Sound { get; init; }
}

/// <summary>
/// The person a voucher is held by: their uid, name and phone number.
/// </summary>
[EditionFeature(Feature.StoreCreditVouchers)]
public readonly record struct VoucherHolder(Guid Uid, string Name, string Phone)
{
    /// <summary>
    /// Whether this holder has both a uid and a name.
    /// </summary>
    public bool IsNamed => Uid != Guid.Empty && Name.Length > 0;
}

/// <summary>
/// What a scanned voucher code was read as, and the number it carries.
/// </summary>
[EditionFeature(Feature.StoreCreditVouchers)]
public readonly record struct VoucherScan(VoucherScanKind Kind, string Number = "");
