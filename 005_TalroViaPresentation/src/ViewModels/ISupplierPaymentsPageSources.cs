using TalroVia.Application.PurchaseDocuments;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Lives in the seam so the editions compile away without it; nothing outside this surface reaches the
/// prints, the tills, or the book through here.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public interface ISupplierPaymentsPageSources
{
    /// <remarks>Name order, because the list picks this moment.</remarks>
    IReadOnlyList<PayableSupplier> Suppliers();

    /// <remarks>Financial order, because the picker picks this moment.</remarks>
    IReadOnlyList<PayMethod> Methods();

    /// <summary>
    /// The accounts a supplier payment can be drawn from. Balance takes one of these.
    /// </summary>
    IReadOnlyList<PayAccount> Accounts();

    /// <remarks>Run only when the shell rules on the page, because that is the moment a till matters.</remarks>
    Money Balance(PayAccount account);

    /// <summary>
    /// The shop's side of a purchase document. Party supplies the supplier's side.
    /// </summary>
    PurchaseDocumentBusiness Business();

    /// <summary>
    /// The supplier's side of a purchase document, looked up by the supplier's uid.
    /// </summary>
    PurchaseDocumentParty Party(Guid supplierUid);
}
