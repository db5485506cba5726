using TalroVia.Core.Editions;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One supplier the picker reads: name, phone, terms, and the links to the
/// customer and supplier rows it stands for.
/// </summary>
[EditionFeature(Feature.SupplierPurchase)]
public readonly record struct QuickSupplier(
    Guid Uid, string Name, string Phone, int TermsDays,
    bool IsCustomer = false,
    Guid? CustomerUid = null,
    // The directory row the person writes as its supplier (null when none exists yet).
    Guid? SupplierUid = null,
    bool HasCnic = false,
    string Cnic = "");

/// <summary>
/// The data access the quick-purchase page reads: the supplier rows the picker
/// offers, product facts, packs, payment methods, accounts and balances.
/// </summary>
[EditionFeature(Feature.SupplierPurchase)]
public interface IQuickPurchaseSources
{
    /// <summary>Partners the picker offers.</summary>
    IReadOnlyList<QuickSupplier> Suppliers();

    /// <summary>Everything a line's addition needs about one product.</summary>
    ReceiptProductFacts ProductFacts(Guid productUid);

    /// <summary>Payment methods the page offers.</summary>
    IReadOnlyList<PayMethod> Methods();

    /// <summary>Accounts a payment can be made from.</summary>
    IReadOnlyList<PayAccount> Accounts();

    /// <summary>Current balance of one account.</summary>
    Money Balance(PayAccount account);

    /// <summary>Every product's packs in one read; an unwired read answers none.</summary>
    IReadOnlyDictionary<Guid, ReceiptPackSet> Packs(IReadOnlyCollection<Guid> productUids) =>
        new Dictionary<Guid, ReceiptPackSet>();

    /// <summary>The pack a scanned barcode names; an unwired read answers none.</summary>
    Task<ReceiptPackScan?> ScanPackAsync(string barcode, CancellationToken cancellationToken) =>
        Task.FromResult<ReceiptPackScan?>(null);

    /// <summary>The shop's business type; an unwired read answers a general shop.</summary>
    BusinessType ShopBusinessType() => BusinessType.General;
}
