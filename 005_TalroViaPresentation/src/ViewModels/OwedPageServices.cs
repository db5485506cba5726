using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Everything the shared owed page needs: the read models feed its two lists, and the registers its two
/// payment dialogs (one records a customer payment, the other settles a supplier one). Edition-gated.
/// Named <see cref="OwedPageServices"/>, not <c>Operations</c>, because that name is already taken in this
/// namespace.</summary>
/// <remarks>
/// <para><b>Guidance is injected, not reached for.</b> <see cref="FundsGuidance"/> is presentation's
/// <c>IFundsGuidance</c> port, supplied by the host. <c>null</c> is allowed, meaning the page carries no
/// guidance link at all.</para>
/// </remarks>
[EditionFeature(Feature.Transactions)]
public sealed record OwedPageServices(ViewOwedCustomersOperation Customers, ViewOwedSuppliersOperation Suppliers, KhataService Khata,
    PaySupplierOperation Pay, IOwedPageSources Sources, IActorSource Actors, IPermissionSet Permissions,
    IWriteOwnershipQuery WriteOwnership, ILocaliser Localiser, IValueFormatter Formatter, Currency Currency)
{
    /// <summary>Tab-aware success announcer; optional.</summary>
    public INotifier? Notifier { get; init; }

    /// <summary>Guard that tracks draft edits on the page's two lists, so leaving the page can ask first.
    /// Optional.</summary>
    public DraftLeaveGuard? DraftLeave { get; init; }

    /// <summary>The composed Help article behind the page's guidance link, or <c>null</c> when the host has
    /// none.</summary>
    public IFundsGuidance? FundsGuidance { get; init; }
}
