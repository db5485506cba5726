namespace TalroVia.Application.Printing;

/// <summary>
/// One block of a receipt, for the fixed layout - drawn in this order whatever the arrangement
/// saved on either device. Each member names one of the user-facing <c>ReceiptArrangement*</c>
/// keys; the detail block carries the key of whichever document is being printed.
/// </summary>
public enum ReceiptSection
{
    /// <summary>
    /// The shop's logo image.
    /// </summary>
    Logo = 1,

    /// <summary>
    /// The shop's name, printed in the header style.
    /// </summary>
    Name = 2,

    /// <summary>
    /// The shop's address.
    /// </summary>
    Address = 3,

    /// <summary>
    /// The shop's registered tax numbers.
    /// </summary>
    TaxNumbers = 4,
    /// <summary>The document's own block - invoice, quotation, or voucher, as the detail was built for.</summary>
    Details = 5,

    /// <summary>
    /// The sold lines.
    /// </summary>
    Items = 6,
    Totals = 7,
    Payments = 8,
    Footer = 9,

    /// <summary>The verifying code. A no-op to arrange - the code is the block's own identity within the receipt and prints last.</summary>
    Code = 10,

    /// <summary>
    /// Tax broken down by rate.
    /// </summary>
    TaxByRate = 11,

    /// <summary>
    /// The drug licence number a pharmacy receipt carries.
    /// </summary>
    DrugLicence = 12,
}
