using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The seller column of an invoice: the outlet's name, contact details and
/// logo, with an optional drug licence, the tax country it is assessed under and the Pakistan NTN and STRN.
/// </summary>
[EditionFeature(Feature.Invoicing)]
public sealed record InvoiceSeller(
    string Name,
    string Address,
    string City,
    string Phone,
    string Email,
    string Website,
    InvoiceLogo Logo,
    ReceiptDrugLicence? DrugLicence = null,
    ReceiptTaxCountry? TaxCountry = null,
    string NationalTaxNumber = "",
    string SalesTaxNumber = "")
{
}

/// <summary>
/// The customer column of an invoice: the buyer's phone, address and
/// national tax number.
/// </summary>
[EditionFeature(Feature.Invoicing)]
public sealed record InvoiceBuyer(string Phone, string Address, string Ntn);
