using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>One supplier-side row. It covers the purchases made and the
/// account: what was owed at the start of the window and what is owed now.
///
/// <para><see cref="Quick"/> is the part of <c>Returns</c> that comes from
/// quick trades. It is shown beside it so the operator can see what the quick
/// trades contributed.</para>
///
/// <para>The account columns are <c>Money?</c>. A supplier with no account
/// facts has null balance columns rather than zeros.</para>
/// </summary>
[EditionFeature(Feature.PurchaseReporting)]
public readonly record struct SupplierPurchaseRow(
    Guid SupplierUid,
    string SupplierName,
    int Bills,
    Money Gross,
    Money Discounts,
    Money Net,
    Money Returns,
    Money Quick,
    int QuickBills,
    Money? Paid,
    Money? OwedAtStart,
    Money? OwedNow,
    bool IsRollUp = false);
