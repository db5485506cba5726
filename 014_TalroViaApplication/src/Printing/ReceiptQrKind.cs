namespace TalroVia.Application.Printing;

/// <summary>
/// What a receipt's QR says. Codes already printed keep verifying for as long as their key is held,
/// which is the whole point of sealing by key rather than by scanner table: an on-prem receipt from
/// 2026 still works in 2036.
/// </summary>
public enum ReceiptQrKind
{
    /// <summary>Issuer tax number, time and total, sealed with the store's own key - the system owner has no copy to publish, and the text next to it per section 4 must say the scan is not the FBR's own verification, or the owner is sold a regime it does not have.</summary>
    SelfVerifiable = 1,

    /// <summary>Digital invoicing - registration number, invoice number, issuer, amount, time.</summary>
    FbrDigitalInvoicing = 2,

    /// <summary>Point of sale - the FBR's own eight-section interchange code carried unaltered. A receipt seals the whole sale in one supply paragraph - one consolidated supply of the retailer's own, per section 5.6 case (b), and not an encapsulated consumer paragraph, which is when the code carries eighteen fields instead of eight (section 5.9.3); the wire position after that eighth section is the clearing code and stays blank, exactly as the FBR's own sample blanks it.</summary>
    FbrPointOfSale = 3,
}
