/*
 * Adapters nested in ApplicationHost feed the purchase bills, supplier payments, quick purchase
 * and purchase returns pages, plus promotions and receipt design, with data read from the host's
 * repositories, settings and services. Each class keeps the host it was built with and queries it
 * on every call. It turns domain records into the page's own record types, and most supplier lists
 * are sorted by display name using the current culture, ignoring case. The bills and returns
 * adapters fetch a unit-name lookup once at construction. The supplier payments and quick purchase
 * adapters share the same payment-method filter and balance reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Promotions;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class PromotionSources : IPromotionSources
    {
        public IReadOnlyList<PromotionVariantValue> VariantValues()
        {
            // Flattens every attribute's values into one list, each value tagged with its
            // attribute's uid and name; order follows attribute order, then value order within
            // each attribute.
            return [.. host.Variants.Attributes(false).SelectMany(attribute => host.Variants.Values(attribute.Uid, false)
                .Select(value => new PromotionVariantValue(value.Uid, attribute.Uid, attribute.Name, value.Name)))];
        }
        public bool SellsDevices()
        {
            return host.PromotionProductFinder.AnyDevices();
        }
    }
    /// <summary>
    /// Forwards a promotions change to the host's PromotionChanges listener; when that listener is
    /// null the notification is silently dropped.
    /// </summary>
    [EditionFeature(Core.Editions.Feature.ProductPromotions)]    private sealed class PromotionSignal : Application.Features.Promotions.IPromotionChangeSignal
    {
        private ApplicationHost host;
        public PromotionSignal(ApplicationHost host) { this.host = host; }
        public void PromotionsChanged() { host.PromotionChanges?.PromotionsChanged(); }
    }
    /// <summary>
    /// The unit-name lookup delegate is taken from the host once and reused; RefreshUnitNames asks
    /// the host to refresh rather than replacing the stored delegate.
    /// </summary>
    private sealed class PurchaseBillsPageSources : IPurchaseBillsPageSources
    {
        private ApplicationHost host;
        private readonly PackUnitNameSource unitNames;
        public PurchaseBillsPageSources(ApplicationHost host)
        {
            this.host = host;
            unitNames = this.host.PurchaseUnitNames();
        }
        public PackUnitNames? UnitNames(string unitCode) { return unitNames(unitCode); }
        public void RefreshUnitNames() { host.RefreshPurchaseUnitNames(); }
        public IReadOnlyList<PurchaseBillSupplier> Suppliers()
        {
            // Uses the All query, so archived suppliers are listed too, together with customers
            // who also sell. Sorting uses DisplayName while the shown text comes from
            // SupplierLabel, so the order can differ from the visible labels.
            return [.. host.Suppliers.List(SupplierQuery.All(LabelSourceChoices).WithCustomerSellers())
                .OrderBy(supplier => supplier.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(supplier => new PurchaseBillSupplier(supplier.Uid, host.SupplierLabel(supplier)))];
        }
        public string? EarlierBillWith(Guid supplierUid, string supplierBillNumber) { return host.Suppliers.EarlierBillWith(supplierUid, supplierBillNumber); }
    }
    /// <summary>
    /// Serves the supplier payments page: suppliers to pay, cash or bank methods, the branch's
    /// accounts and what each account holds.
    /// </summary>
    private sealed class SupplierPaymentsPageSources : ISupplierPaymentsPageSources
    {
        private ApplicationHost host;
        /// <summary>
        /// Passed as the query bound for active suppliers on this page.
        /// </summary>
        private const int SupplierBound = 500;
        public SupplierPaymentsPageSources(ApplicationHost host) { this.host = host; }
        public IReadOnlyList<PayableSupplier> Suppliers()
        {
            // Only active suppliers, including customer sellers, each with the typed form of their
            // primary phone.
            return [.. host.Suppliers.List(SupplierQuery.Active(SupplierBound).WithCustomerSellers())
                .OrderBy(supplier => supplier.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(supplier => new PayableSupplier(supplier.Uid, supplier.DisplayName, supplier.PrimaryPhone.Typed))];
        }
        public IReadOnlyList<PayMethod> Methods()
        {
            // Only unarchived cash or bank methods are offered; cheque is kept even when not
            // selectable so it stays available for supplier payments.
            return [.. host.PaymentMethods.List()
                .Where(method => !method.IsArchived && (method.BehaviourClass is PaymentBehaviourClass.Cash or PaymentBehaviourClass.BankPayment) && (method.IsSelectable || method.Code == "cheque"))
                .OrderBy(method => method.DisplayOrder)
                .Select(method => new PayMethod(host.PaymentMethodNaming.NameOf(method), method.AccountCode, method.BehaviourClass == PaymentBehaviourClass.Cash, method.Code == "cheque"))];
        }
        /// <summary>
        /// Accounts of the current branch; an account is flagged as cash only when its kind is
        /// Cash.
        /// </summary>
        public IReadOnlyList<PayAccount> Accounts()
        {
            return [.. host.Accounts.ListOf(host.BranchUid, false)
                .Select(account => new PayAccount(account.Uid, account.Name, account.Code, account.Kind == Domain.Finance.AccountKind.Cash))];
        }
        public Money Balance(PayAccount account)
        {
            // What a payment from the account would find there: the till's account with its drawer
            // open holds the drawer's cash, float included. An unknown account reads as a zero
            // balance in the base currency instead of failing.
            return host.supplierPaymentService.HeldBy(account.Uid, account.IsCash) ?? Money.Zero(host.BaseCurrency);
        }
        public PurchaseDocumentBusiness Business() { return host.PurchaseDocumentBusinessNow(); }
        /// <summary>
        /// An unknown supplier yields a party with empty name, phone and address instead of null,
        /// so callers can always build the document.
        /// </summary>
        public PurchaseDocumentParty Party(Guid supplierUid)
        {
            Domain.Procurement.Supplier? c = host.Suppliers.Find(supplierUid);
            if (c is null)
                return new PurchaseDocumentParty(string.Empty, string.Empty, "");
            return new PurchaseDocumentParty(c.DisplayName, c.PrimaryPhone.Typed, c.Address);
        }
    }
    /// <summary>
    /// offersCustomers is fixed at construction and decides whether customers are also offered as
    /// sellers on the quick purchase page.
    /// </summary>
    private sealed class QuickPurchaseSources : IQuickPurchaseSources
    {
        private ApplicationHost host;
        private bool offersCustomers;
        private const int SupplierBound = 500;
        public QuickPurchaseSources(ApplicationHost host, bool offersCustomers)
        {
            this.host = host;
            this.offersCustomers = offersCustomers;
        }
        public IReadOnlyList<QuickSupplier> Suppliers()
        {
            // With a signed-in user, choices are limited by the permissions of the action started
            // for that user; with no user, null is passed in place of permissions. Customer
            // choices carry a null customer uid, while supplier choices pass their linked customer
            // uid through.
            return [.. host.PartyLinks.Sellers.Choices(offersCustomers, SupplierBound, host.Permissions.UserUid is null ? null : host.Permissions.BeginActionAs().Permissions)
                .Select(choice => new QuickSupplier(choice.Uid, choice.Name, choice.Phone, choice.TermsDays, choice.IsCustomer, choice.IsCustomer ? null : choice.CustomerUid, choice.SupplierUid, choice.HasCnic, choice.Cnic))];
        }
        public ReceiptProductFacts? ProductFacts(Guid productUid)
        {
            // The stocked-product record is required; without it the result is null. The plain
            // product record is optional: when missing, name and SKU become empty, the prices null
            // and the tax-inclusive flag false. An empty unit abbreviation is passed as null.
            if (!(host.StockedProducts.Find(productUid) is { } stocked))
                return null;
            Product? product = host.Products.Find(productUid);
            string? abbreviation = host.Units.Find(stocked.BaseUnit.Code)?.Abbreviation;
            return new ReceiptProductFacts(productUid, product?.Name ?? string.Empty, product?.Sku ?? string.Empty, stocked.BaseUnit, stocked.Type == ProductType.Stocked, stocked.ExpiryTracked,
            stocked.BatchTracked, stocked.SerialTracked, stocked.DefaultPurchaseCost, stocked.ProductUnit, null, string.IsNullOrEmpty(abbreviation) ? null : abbreviation,
            stocked.DeviceType, stocked.HasVariants, product?.RetailPrice, product?.Mrp, product?.PriceIsTaxInclusive ?? false, host.TaxRatesFor(product?.TaxGroupUid, product?.CategoryUid));
        }
        public IReadOnlyDictionary<Guid, ReceiptPackSet?> Packs(IReadOnlyCollection<Guid> productUids) { return host.PurchasePacks(productUids); }
        public Task<ReceiptPackScan> ScanPackAsync(string barcode, CancellationToken cancellationToken) { return host.ScanPurchasePackAsync(barcode, cancellationToken); }
        public BusinessType ShopBusinessType() { return host.CurrentBusinessType(); }
        public IReadOnlyList<PayMethod> Methods()
        {
            // Keeps the same filter as the supplier payments page. For example, an archived cheque
            // method is left out, an unselectable cheque method is kept, and an unselectable cash
            // method is left out.
            return [.. host.PaymentMethods.List()
                .Where(method => !method.IsArchived && (method.BehaviourClass is PaymentBehaviourClass.Cash or PaymentBehaviourClass.BankPayment) && (method.IsSelectable || method.Code == "cheque"))
                .OrderBy(method => method.DisplayOrder)
                .Select(method => new PayMethod(host.PaymentMethodNaming.NameOf(method), method.AccountCode, method.BehaviourClass == PaymentBehaviourClass.Cash, method.Code == "cheque"))];
        }
        public IReadOnlyList<PayAccount> Accounts()
        {
            return [.. host.Accounts.ListOf(host.BranchUid, false)
                .Select(account => new PayAccount(account.Uid, account.Name, account.Code, account.Kind == Domain.Finance.AccountKind.Cash))];
        }
        public Money Balance(PayAccount account)
        {
            // The same reading as the supplier payments page: the till's account with its drawer open holds the drawer's cash.
            return host.supplierPaymentService.HeldBy(account.Uid, account.IsCash) ?? Money.Zero(host.BaseCurrency);
        }
    }
    /// <summary>
    /// Serves the purchase returns page: supplier choices, return reasons, the signed net balance
    /// with a supplier, product lookup by scanned code and the current user's name.
    /// </summary>
    private sealed class PurchaseReturnsPageSources : IPurchaseReturnsPageSources
    {
        private ApplicationHost host;
        private readonly PackUnitNameSource unitNames;
        public PurchaseReturnsPageSources(ApplicationHost host)
        {
            this.host = host;
            unitNames = this.host.PurchaseUnitNames();
        }
        public PackUnitNames? UnitNames(string unitCode) { return unitNames(unitCode); }
        public void RefreshUnitNames() { host.RefreshPurchaseUnitNames(); }
        public IReadOnlyList<PurchaseReturnSupplier> Suppliers(bool includeArchived)
        {
            // Archived suppliers appear only when includeArchived is true. Here sorting happens
            // after projection, by the shown label, unlike the bills page.
            return [.. host.Suppliers.List((includeArchived ? SupplierQuery.All(LabelSourceChoices) : SupplierQuery.Active(LabelSourceChoices)).WithCustomerSellers())
                .Select(supplier => new PurchaseReturnSupplier(supplier.Uid, host.SupplierLabel(supplier)))
                .OrderBy(supplier => supplier.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
        public IReadOnlyList<string> Reasons()
        {
            // The reason list comes from the effective setting at this branch and register scope,
            // parsed by CashReasons.
            return CashReasons.Parse(host.Settings.Effective(SettingsCatalog.PurchaseReturnReasons, new SettingScopeContext(host.BranchUid, host.RegisterUid, null)).Value);
        }
        /// <summary>
        /// Turns the ledger direction into a sign. CustomerOwes 250 returns +250, ShopOwes 250
        /// returns -250, and any other direction returns zero in the ledger amount's currency.
        /// </summary>
        public Money SupplierNet(Guid supplierUid)
        {
            LedgerBalance c = host.CustomerLedger.BalanceOf(supplierUid, Domain.Customers.PartyKind.Supplier);
            Money e;
            switch (c.Direction)
            {
                case Domain.Customers.BalanceDirection.CustomerOwes:
                    e = c.Amount;
                    break;
                case Domain.Customers.BalanceDirection.ShopOwes:
                    e = -c.Amount;
                    break;
                default:
                    e = Money.Zero(c.Amount.Currency);
                    break;
            }
            return e;
        }
        /// <summary>
        /// Lookup order is exact barcode, then SKU, then GTIN-form match, and the first hit wins. A
        /// code that is one product's barcode and another's SKU resolves to the barcode's product.
        /// Null when all three miss.
        /// </summary>
        public Guid? ProductOfCode(string code)
        {
            Domain.Catalog.BarcodeAssignment? c = host.Barcodes.Find(code);
            if (c is not null)
                return c.ProductUid;
            Domain.Catalog.Product? e = host.Products.FindBySku(code);
            if (e is not null)
                return e.Uid;
            return GtinFormMatch.FindOne(host.Barcodes, code)?.ProductUid;
        }
        /// <summary>
        /// Empty when no user is signed in; otherwise the host's display name for that user.
        /// </summary>
        public string UserName()
        {
            if (!(host.Permissions.UserUid is { } c))
                return string.Empty;
            return host.DisplayNameOf(c);
        }
    }
    [EditionFeature(Core.Editions.Feature.ReceiptDesign)]    private sealed partial class ReceiptDesignContext : IReceiptDesignContext
    {
        private readonly ApplicationHost host;
        /// <summary>
        /// The profile and default printer are read at most once per instance. The separate Read
        /// flags make a null result stick as well, so a missing profile or printer is not queried
        /// again.
        /// </summary>
        private BusinessProfile? visitProfile; private bool visitProfileRead;
        private PrinterConfiguration? visitPrinter; private bool visitPrinterRead;
        private FinalisedDocumentReceipt? qrSale;
        private ReceiptQr? qr;
        private readonly Dictionary<int, MonochromeBitmap> logos = new Dictionary<int, MonochromeBitmap>();
        private readonly Dictionary<ReceiptContent, FinalisedDocumentReceipt> samples = new Dictionary<ReceiptContent, FinalisedDocumentReceipt>();
        public ReceiptDesignContext(ApplicationHost host) { this.host = host; }
        private BusinessProfile? Profile { get { if (!visitProfileRead) { visitProfile = this.host.BusinessProfiles.Read(); visitProfileRead = true; } return visitProfile; } }
        private PrinterConfiguration? DefaultPrinter { get { if (!visitPrinterRead) { visitPrinter = this.host.DefaultPrinter(); visitPrinterRead = true; } return visitPrinter; } }
        /// <summary>
        /// Derived from the profile's sector on every access; with no profile, BusinessTypes.Parse
        /// receives null.
        /// </summary>
        public ReceiptContent BusinessContent { get { return ReceiptContents.FromBusinessType(BusinessTypes.Parse(Profile?.Sector)); } }
        private BusinessType BusinessType { get { return BusinessTypes.Parse(Profile?.Sector); } }
        public bool ShowsDrugLicence { get { return BusinessTypes.ShowsPharmacyFields(BusinessType); } }
        /// <summary>
        /// Returns the trimmed licence number as the first element and the trimmed pharmacist name
        /// as the second, both read at the branch and register scope.
        /// </summary>
        public (string NoteKey, string Number) DrugLicence
        {
            get
            {
                string licence = host.Settings.Effective(SettingsCatalog.BusinessDrugLicenceNumber, Scope).Value.Trim();
                string pharmacist = host.Settings.Effective(SettingsCatalog.BusinessPharmacistName, Scope).Value.Trim();
                return (licence, pharmacist);
            }
        }
        /// <summary>
        /// A null licence, or one with any content, is returned unchanged. Only a licence that
        /// exists but is empty gets localised sample texts for its number, pharmacist and
        /// registration.
        /// </summary>
        private static ReceiptDrugLicence? SampleDrugLicenceFor(ReceiptDrugLicence? real, ILocaliser language)
        {
            if (real is null || real.HasAnything)
                return real;
            return real with { LicenceNumber = language.Text(ReceiptDesignPrintingKeys.SampleDrugLicenceNumber), PharmacistName = language.Text(ReceiptDesignPrintingKeys.SamplePharmacist), RegistrationNumber = language.Text(ReceiptDesignPrintingKeys.SamplePharmacistRegistration) };
        }
        /// <summary>
        /// True only when the profile has logo bytes and there is at least one of them.
        /// </summary>
        public bool HasLogo { get { byte[]? logo = Profile?.Logo; return logo is not null && logo.Length > 0; } }
        /// <summary>
        /// Runs Compose for the given design and width and discards the result.
        /// </summary>
        public void Warm(ReceiptDesign design, PaperWidth width) { Compose(design, width); }
        /// <summary>
        /// Trimmed tax registration and sales tax numbers, in that order, read at the branch and
        /// register scope.
        /// </summary>
        public (string First, string Second) TaxNumbers
        {
            get
            {
                string registration = host.Settings.Effective(SettingsCatalog.BusinessTaxRegistrationNumber, Scope).Value.Trim();
                string sales = host.Settings.Effective(SettingsCatalog.BusinessSalesTaxNumber, Scope).Value.Trim();
                return (registration, sales);
            }
        }
        /// <summary>
        /// Without a default printer, 80 mm paper is assumed.
        /// </summary>
        public PaperWidth PrinterWidth { get { return DefaultPrinter?.Profile.Width ?? PaperWidth.Mm80; } }
        /// <summary>
        /// Empty when ReceiptPrinter finds no printer.
        /// </summary>
        public string PrinterName { get { return ReceiptPrinter()?.Name ?? string.Empty; } }
        /// <summary>
        /// Built fresh on each access from the host's current branch and register, with null as the
        /// third part.
        /// </summary>
        private SettingScopeContext Scope { get { return new SettingScopeContext(host.BranchUid, host.RegisterUid, null); } }
        /// <summary>
        /// Reads the saved design at this scope, passing the business content derived from the
        /// profile's sector.
        /// </summary>
        public ReceiptDesign ReadSaved() { return ReceiptDesignSettings.Read(host.Settings, Scope, BusinessContent); }
    }
}
