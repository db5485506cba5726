/*
 * Gives the purchase bills page each of its fixed words as a read-only property. Every property
 * passes one PurchaseBillsStringKeys key to the injected localiser and returns the text it gets
 * back. The properties keep no state, and no call order is needed. The EditionFeature attribute
 * ties the class to the Procurement feature.
 */
namespace TalroVia.Presentation.ViewModels;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The purchase bills page's fixed words, read through the localiser on every get so a language change
/// shows at the next read.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed class PurchaseBillsLabels(ILocaliser localiser)
{
    /// <summary>A match choice's button: add this receipt to the bill.</summary>
    public string AddReceipt => localiser.Text(PurchaseBillsStringKeys.MatchAdd);

    /// <summary>A waiting receipt's button: enter the supplier's bill for it.</summary>
    public string EnterTheirBill => localiser.Text(PurchaseBillsStringKeys.WaitingEnter);

    /// <summary>
    /// The key names often differ from the property names, so find a word by its key and not by its
    /// property. For example, Save reads EnterSave and Total reads FactTotal.
    /// </summary>
    public string MatchAnother => localiser.Text(PurchaseBillsStringKeys.MatchAnother);
    /// <summary>
    /// Save, Cancel (below) and EnterTitle all read keys with the Enter prefix, the group used for
    /// entering a bill.
    /// </summary>
    public string Save => localiser.Text(PurchaseBillsStringKeys.EnterSave);
    public string EnterTitle => localiser.Text(PurchaseBillsStringKeys.EnterTitle);
    /// <summary>
    /// These five labels read keys with the Field prefix, one for each piece of a bill's entry.
    /// </summary>
    public string Supplier => localiser.Text(PurchaseBillsStringKeys.FieldSupplier);
    public string Number => localiser.Text(PurchaseBillsStringKeys.FieldNumber);
    public string Date => localiser.Text(PurchaseBillsStringKeys.FieldDate);
    public string Due => localiser.Text(PurchaseBillsStringKeys.FieldDue);
    public string Note => localiser.Text(PurchaseBillsStringKeys.FieldNote);
    /// <summary>
    /// These three read the Total group of keys, for a receipt's total, the bill's total and the
    /// difference between them.
    /// </summary>
    public string TotalReceipt => localiser.Text(PurchaseBillsStringKeys.TotalReceipt);
    public string TotalBill => localiser.Text(PurchaseBillsStringKeys.TotalBill);
    public string TotalDifference => localiser.Text(PurchaseBillsStringKeys.TotalDifference);
    /// <summary>
    /// These four read the Fact group of keys, for a bill's total, paid, returned and owed amounts.
    /// </summary>
    public string Total => localiser.Text(PurchaseBillsStringKeys.FactTotal);
    public string Paid => localiser.Text(PurchaseBillsStringKeys.FactPaid);
    public string Returned => localiser.Text(PurchaseBillsStringKeys.FactReturned);
    public string Owed => localiser.Text(PurchaseBillsStringKeys.FactOwed);
    public string Cancel => localiser.Text(PurchaseBillsStringKeys.EnterCancel);
    /// <summary>
    /// These three read the Doc group of keys, for what can be done with an open bill.
    /// </summary>
    public string Pay => localiser.Text(PurchaseBillsStringKeys.DocPay);
    public string Return => localiser.Text(PurchaseBillsStringKeys.DocReturn);
    public string Void => localiser.Text(PurchaseBillsStringKeys.DocVoid);
    /// <summary>
    /// Words for the filter panel and the find box. The to-pay list has its own find placeholder
    /// and name further down.
    /// </summary>
    public string Filters => localiser.Text(PurchaseBillsStringKeys.FiltersButton);
    public string ClearFilters => localiser.Text(PurchaseBillsStringKeys.FilterClear);
    public string FindPlaceholder => localiser.Text(PurchaseBillsStringKeys.FindPlaceholder);
    public string FindName => localiser.Text(PurchaseBillsStringKeys.FindName);
    public string FindClear => localiser.Text(PurchaseBillsStringKeys.FindClear);
    public string ToPayFindPlaceholder => localiser.Text(PurchaseBillsStringKeys.ToPayFindPlaceholder);
    public string ToPayFindName => localiser.Text(PurchaseBillsStringKeys.ToPayFindName);
    public string FilterSupplier => localiser.Text(PurchaseBillsStringKeys.FilterSupplier);
    public string FilterSupplierPlaceholder => localiser.Text(PurchaseBillsStringKeys.FilterSupplierPlaceholder);
    public string FilterDate => localiser.Text(PurchaseBillsStringKeys.FilterDate);
    public string FilterMinimum => localiser.Text(PurchaseBillsStringKeys.FilterMinimum);
    public string ToPay => localiser.Text(PurchaseBillsStringKeys.ToPayButton);
    public string Enter => localiser.Text(PurchaseBillsStringKeys.EnterButton);
    /// <summary>
    /// These read the Duplicate, Enter and Back keys: open the earlier bill, enter it anyway, or go
    /// back to the bills.
    /// </summary>
    public string OpenEarlier => localiser.Text(PurchaseBillsStringKeys.DuplicateOpen);
    public string EnterDuplicate => localiser.Text(PurchaseBillsStringKeys.EnterDuplicate);
    public string BackToBills => localiser.Text(PurchaseBillsStringKeys.BackBills);
    /// <summary>
    /// Words for the list of receipts still waiting for a bill, including its empty state.
    /// </summary>
    public string WaitingTitle => localiser.Text(PurchaseBillsStringKeys.WaitingTitle);
    public string WaitingNote => localiser.Text(PurchaseBillsStringKeys.WaitingNote);
    public string WaitingEmptyHeading => localiser.Text(PurchaseBillsStringKeys.WaitingEmptyHeading);
    public string WaitingEmptyText => localiser.Text(PurchaseBillsStringKeys.WaitingEmptyText);
    /// <summary>
    /// Words for the to-pay list, including its empty state.
    /// </summary>
    public string ToPayPay => localiser.Text(PurchaseBillsStringKeys.ToPayPay);
    public string ToPayNote => localiser.Text(PurchaseBillsStringKeys.ToPayNote);
    public string ToPayEmptyHeading => localiser.Text(PurchaseBillsStringKeys.ToPayEmptyHeading);
    public string ToPayEmptyText => localiser.Text(PurchaseBillsStringKeys.ToPayEmptyText);
    /// <summary>
    /// Words for the void question. The reasons it offers are built by the page view model and do
    /// not come from these properties.
    /// </summary>
    public string VoidTitle => localiser.Text(PurchaseBillsStringKeys.VoidTitle);
    public string VoidQuestion => localiser.Text(PurchaseBillsStringKeys.VoidQuestion);
    public string VoidKeep => localiser.Text(PurchaseBillsStringKeys.VoidKeep);
}
