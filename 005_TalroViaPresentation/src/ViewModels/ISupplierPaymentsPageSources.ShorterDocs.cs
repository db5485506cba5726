/*
 * Supplies a supplier payments page with payable suppliers, payment methods, accounts, an
 * account's balance, and the business and supplier party for purchase documents.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;

using TalroVia.Application.PurchaseDocuments;
using TalroVia.Core.Monetary;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Purchasing)]
public interface ISupplierPaymentsPageSources
{
    IReadOnlyList<PayableSupplier> Suppliers();

    IReadOnlyList<PayMethod> Methods();

    IReadOnlyList<PayAccount> Accounts();

    Money Balance(PayAccount account);

    PurchaseDocumentBusiness Business();

    PurchaseDocumentParty Party(Guid supplierUid);
}
