using System.Collections.Generic;
using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the receipt-design strings ask for - its own file, both to keep
/// <see cref="PrintingStringKeys"/> from growing without bound and because the design windows reach
/// these and nothing else in printing.
///
/// <para>Kept out of the printing catalogue so it does not sit beside the keys <c>ReceiptRenderer</c>
/// fills into a shared receipt.</para>
/// </summary>
public static class ReceiptDesignPrintingKeys
{
    /// <summary>
    /// The footer lines a kind of shop starts with when no footer has been saved.
    /// </summary>
    public static IReadOnlyList<ResourceKey> FooterDefaults(ReceiptContent content)
        => content switch
        {
            ReceiptContent.Grocery => [GroceryThanks, GroceryExchange, GroceryNoReturn],
            ReceiptContent.Clothing => [ClothingThanks, ClothingExchange, ClothingSaleItems, ClothingTags],
            ReceiptContent.Pharmacy => [PharmacyThanks, PharmacyReturn, PharmacyChildren],
            ReceiptContent.Mobile => [MobileThanks, MobileWarranty, MobileDamage],
            _ => [PrintingStringKeys.FooterThankYou],
        };

    /// <summary>
    /// The national tax number as shops write it on FBR invoices. Together with
    /// <see cref="SalesTaxNumber"/> and <see cref="TaxRegistrationLine"/> these are the shop's own
    /// tax numbers, not the products'.
    /// </summary>
    public static readonly ResourceKey NationalTaxNumber = ResourceKey.For("receipt.design.ntn");

    /// <summary>The sales tax number, labelled STRN as FBR's forms write it.</summary>
    public static readonly ResourceKey SalesTaxNumber = ResourceKey.For("receipt.design.strn");

    /// <summary>The tax-registration line.</summary>
    public static readonly ResourceKey TaxRegistrationLine = ResourceKey.For("receipt.design.tax_registration");

    /// <summary>
    /// The pharmacy drug-licence line - the shop's own licence, printed on a pharmacy's receipt.
    /// </summary>
    public static readonly ResourceKey DrugLicenceLine = ResourceKey.For("receipt.design.drug_licence_line");

    /// <summary>The pharmacist line - a registered pharmacist's name and registration number.</summary>
    public static readonly ResourceKey PharmacistLine = ResourceKey.For("receipt.design.pharmacist_line");

    /// <summary>Sample drug-licence lines for the designer preview and the test print.</summary>
    public static readonly ResourceKey SampleDrugLicenceNumber = ResourceKey.For("receipt.design.sample_drug_licence");

    /// <summary>
    /// Sample pharmacist details - a registered pharmacist's name and registration number.
    /// </summary>
    public static readonly ResourceKey SamplePharmacist = ResourceKey.For("receipt.design.sample_pharmacist");

    /// <summary>
    /// The sample registration number that goes with SamplePharmacist on the preview.
    /// </summary>
    public static readonly ResourceKey SamplePharmacistRegistration = ResourceKey.For("receipt.design.sample_pharmacist_registration");

    /// <summary>
    /// The packaging phrase printed after a line's name, for a pack whose kind is empty.
    /// </summary>
    public static readonly ResourceKey PackAfterName = ResourceKey.For("receipt.design.pack_after_name");

    /// <summary>
    /// The receipt's column headings. Its own keys, not the picker's
    /// <see cref="ReceiptDesignStringKeys.PickLineItemDescriptionLabel"/>.
    /// </summary>
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("receipt.column.qty");

    /// <summary>
    /// Further receipt column headings, distinct from the picker's labels.
    /// </summary>
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("receipt.column.price");
    public static readonly ResourceKey ColumnTax = ResourceKey.For("receipt.column.tax");
    public static readonly ResourceKey ColumnDiscount = ResourceKey.For("receipt.column.discount");

    /// <summary>Compact-wording labels. Inline values, no columns, so nothing to fit.</summary>
    public static readonly ResourceKey CompactTax = ResourceKey.For("receipt.design.compact_tax");
    /// <summary>
    /// The compact style prints these inline, so they have no column width to fit.
    /// </summary>
    public static readonly ResourceKey CompactDiscount = ResourceKey.For("receipt.design.compact_discount");
    public static readonly ResourceKey CompactSaved = ResourceKey.For("receipt.design.compact_saved");

    /// <summary>
    /// The receipt's own "MRP <i>n</i>" saving note, against the line's own list price.
    /// </summary>
    public static readonly ResourceKey MrpSaving = ResourceKey.For("receipt.design.mrp_saving");

    /// <summary>The receipt parenthesis's item wording.</summary>
    public static readonly ResourceKey CompactItems = ResourceKey.For("receipt.design.compact_items");

    /// <summary>The IMEI meta line on a receipt.</summary>
    public static readonly ResourceKey Imei = ResourceKey.For("receipt.design.imei");

    /// <summary>The second IMEI meta line on a receipt.</summary>
    public static readonly ResourceKey Imei2 = ResourceKey.For("receipt.design.imei2");

    /// <summary>The warranty-validity meta line on a receipt.</summary>
    public static readonly ResourceKey Warranty = ResourceKey.For("receipt.design.warranty");

    /// <summary>The lot-expiry meta line on a receipt.</summary>
    public static readonly ResourceKey LotExpiry = ResourceKey.For("receipt.design.lot_expiry");

    /// <summary>
    /// The totals band's per-rate tax sub-lines - one line per distinct rate among a receipt's
    /// taxed lines, e.g. "GST 17% Rs. 4.17" under the tax total.
    /// </summary>
    public static readonly ResourceKey TaxByRate = ResourceKey.For("receipt.design.tax_by_rate");

    /// <summary>One rate's sub-line: "{tax} {rate}% {amount}", e.g. "GST 17% Rs. 4.17".</summary>
    public static readonly ResourceKey TaxRateRow = ResourceKey.For("receipt.design.tax_rate_row");

    /// <summary>Its amount alone, without a rate.</summary>
    public static readonly ResourceKey TaxNoneRow = ResourceKey.For("receipt.design.tax_none_row");

    /// <summary>
    /// The tax name TaxRateRow uses when a tax has no name of its own.
    /// </summary>
    public static readonly ResourceKey TaxDefaultName = ResourceKey.For("receipt.design.tax_default_name");

    /// <summary>Sample items for the designer preview and the test print.</summary>
    public static readonly ResourceKey SampleItemMilk = ResourceKey.For("receipt.design.sample_item_milk");

    /// <summary>
    /// The rest of the sample items. Each shop kind's preview draws on its own items from this
    /// list.
    /// </summary>
    public static readonly ResourceKey SampleItemTea = ResourceKey.For("receipt.design.sample_item_tea");
    public static readonly ResourceKey SampleItemRice = ResourceKey.For("receipt.design.sample_item_rice");
    public static readonly ResourceKey SampleItemKurta = ResourceKey.For("receipt.design.sample_item_kurta");
    public static readonly ResourceKey SampleItemDupatta = ResourceKey.For("receipt.design.sample_item_dupatta");
    public static readonly ResourceKey SampleItemTablets = ResourceKey.For("receipt.design.sample_item_tablets");
    public static readonly ResourceKey SampleItemCapsules = ResourceKey.For("receipt.design.sample_item_capsules");
    public static readonly ResourceKey SampleItemSachet = ResourceKey.For("receipt.design.sample_item_sachet");
    public static readonly ResourceKey SampleItemPhone = ResourceKey.For("receipt.design.sample_item_phone");
    /// <summary>
    /// Sample repair faults and a trade-in line for the mobile-repair preview.
    /// </summary>
    public static readonly ResourceKey SampleFaults = ResourceKey.For("receipt.design.sample_faults");
    public static readonly ResourceKey SampleItemTradeIn = ResourceKey.For("receipt.design.sample_item_trade_in");
    public static readonly ResourceKey SampleTradeInNote = ResourceKey.For("receipt.design.sample_trade_in_note");
    public static readonly ResourceKey SampleItemProtector = ResourceKey.For("receipt.design.sample_item_protector");

    /// <summary>
    /// A sample item number and a sample payment line for the preview.
    /// </summary>
    public static readonly ResourceKey SampleItemNumber = ResourceKey.For("receipt.design.sample_item_number");

    public static readonly ResourceKey SampleItemPayment = ResourceKey.For("receipt.design.sample_item_payment");

    /// <summary>
    /// The marking every design's sample print carries - its own key, not the live receipt's marking.
    /// </summary>
    public static readonly ResourceKey TestMarking = ResourceKey.For("receipt.design.test_marking");

    /// <summary>
    /// The default footer lines FooterDefaults hands out. Their order in each list is the order
    /// they print, and each thanks line comes first.
    /// </summary>
    public static readonly ResourceKey GroceryThanks = ResourceKey.For("receipt.design.footer.grocery.thanks");

    /// <summary>
    /// The lineN keys are numbered within their shop kind. Reordering the lists in FooterDefaults
    /// changes the printed order, but the keys stay the same.
    /// </summary>
    public static readonly ResourceKey GroceryExchange = ResourceKey.For("receipt.design.footer.grocery.line1");
    public static readonly ResourceKey GroceryNoReturn = ResourceKey.For("receipt.design.footer.grocery.line2");
    public static readonly ResourceKey ClothingThanks = ResourceKey.For("receipt.design.footer.clothing.thanks");
    public static readonly ResourceKey ClothingExchange = ResourceKey.For("receipt.design.footer.clothing.line1");
    public static readonly ResourceKey ClothingSaleItems = ResourceKey.For("receipt.design.footer.clothing.line2");
    public static readonly ResourceKey ClothingTags = ResourceKey.For("receipt.design.footer.clothing.line3");
    public static readonly ResourceKey PharmacyThanks = ResourceKey.For("receipt.design.footer.pharmacy.thanks");
    public static readonly ResourceKey PharmacyReturn = ResourceKey.For("receipt.design.footer.pharmacy.line1");
    public static readonly ResourceKey PharmacyChildren = ResourceKey.For("receipt.design.footer.pharmacy.line2");
    public static readonly ResourceKey MobileThanks = ResourceKey.For("receipt.design.footer.mobile.thanks");
    public static readonly ResourceKey MobileWarranty = ResourceKey.For("receipt.design.footer.mobile.line1");
    public static readonly ResourceKey MobileDamage = ResourceKey.For("receipt.design.footer.mobile.line2");
}
