using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The application services a supplier-payments page is bound to rather than built from, passed as
/// one value instead of a long run of constructor parameters.
/// </summary>
/// <param name="List">Reads the payment history.</param>
/// <param name="One">Reads one payment, for the detail panel.</param>
/// <param name="Payable">Reads what one supplier has to his name.</param>
/// <param name="Pay">Records a payment.</param>
/// <param name="Void">Voids a payment.</param>
/// <param name="Sources">The sources the page reads its choices from.</param>
/// <param name="Pdf">Renders a payment slip. May be null.</param>
/// <param name="Files">Hands a rendered document to the host. May be null.</param>
/// <param name="Localiser">The language the page reads in.</param>
/// <param name="Formatter">Writes every amount in the display currency.</param>
/// <param name="Actors">Who is standing at the till.</param>
/// <param name="Permissions">What he may approve.</param>
/// <param name="Now">The time of day.</param>
/// <param name="Today">Today's date.</param>
/// <param name="Currency">The shop's currency.</param>
/// <param name="Notifier">Announces each outcome.</param>
/// <param name="FirstDayOfWeek">The shop's first day of the week. Optional.</param>
/// <param name="NewClientKey">A fresh client key. Optional.</param>
/// <param name="FundsGuidance">Guidance over the host's own amount entry. Optional.</param>
[EditionFeature(Feature.SuppliersAndPurchases)]
public sealed record SupplierPaymentsServices(
    ViewSupplierPaymentsOperation List,
    ViewSupplierPaymentOperation One,
    ViewSupplierPayableOperation Payable,
    PaySupplierOperation Pay,
    VoidSupplierPaymentOperation Void,
    ISupplierPaymentsPageSources Sources,
    IPurchaseDocumentPdf? Pdf,
    IPurchaseDocumentFiles? Files,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IActorSource Actors,
    IPermissionSet Permissions,
    Func<DateTimeOffset> Now,
    Func<DateOnly> Today,
    Currency Currency,
    INotifier Notifier,
    Func<DayOfWeek>? FirstDayOfWeek = null,
    Func<Guid>? NewClientKey = null,
    IFundsGuidance? FundsGuidance = null);
