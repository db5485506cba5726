/*
 * Declares the application's settings once each, as typed SettingDefinition values. Each one has
 * an id, a group, a narrowest scope, a permission, a consequence class, a tier, a shipped default
 * and an optional validator. The static constructor builds them through four private factories,
 * Flag, Number, Text and Choice. It then copies them into the Definitions array and the ordinal
 * ById dictionary, which back All, Count, IsDeclared and Find. The derived lists
 * ReceiptDesignSettings, KitchenTicketSettingIds and CustomerDisplayTabSettingIds read definitions
 * assigned earlier in the constructor, so the order of its statements matters. Small helpers map
 * the purchase price-round token to its integer step and check country codes and document language
 * tags.
 */
namespace TalroVia.Application.Settings;

using System.Collections.Frozen;
using TalroVia.Application.Alerts;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;

/// <summary>
/// The single source of truth for settings: every setting's identifier, value kind, group,
/// scope, owning permission, consequence class, tier, and shipped default value are each
/// declared exactly once, here.
/// </summary>
public static class SettingsCatalog
{
    /// <summary>Round every new purchase price to the whole unit.</summary>
    public const string PurchasePriceRoundStepOne = "1";

    /// <summary>Round every new purchase price to the five-unit multiple.</summary>
    public const string PurchasePriceRoundStepFive = "5";

    /// <summary>Round every new purchase price to the ten-unit multiple.</summary>
    public const string PurchasePriceRoundStepTen = "10";

    /// <summary>The largest number of days an alert's seen window may span.</summary>
    public const int AlertSeenDaysMost = 30;

    /// <summary>The text-size steps the customer display offers.</summary>
    private static readonly string[] CustomerDisplayTextSizeChoices =
        ["60", "75", "85", "100", "115", "130", "150", "175", "200"];

    /// <summary>The logo-image sizes the customer display offers.</summary>
    private static readonly string[] CustomerDisplayLogoSizeChoices =
        ["50", "75", "100", "125", "150", "175", "200", "250", "300"];

    /// <summary>The largest logo file the register keeps, in bytes.</summary>
    public const int CustomerDisplayLogoMaximumBytes = 256 * 1024;

    /// <summary>The longest base-64 text the register keeps: the logo file grown by base-64's four characters per three bytes, rounded up.</summary>
    private const int CustomerDisplayLogoMaximumEncodedLength = (CustomerDisplayLogoMaximumBytes + 2) / 3 * 4;

    /// <summary>The kitchen ticket's large quantity size — the default.</summary>
    public const string KitchenQuantityLarge = "large";

    /// <summary>The kitchen ticket's extra-large quantity size.</summary>
    public const string KitchenQuantityExtraLarge = "extra_large";

    /// <summary>
    /// Holds the registered definitions in the order the static constructor adds them, and All and
    /// Count read this array directly. A definition that is built and assigned to its property but
    /// never added to the constructor's list is absent from All, Count, IsDeclared and Find.
    /// </summary>
    private static readonly SettingDefinition[] Definitions;

    /// <summary>
    /// Maps each registered id to its definition, built last in the static constructor from
    /// Definitions with an ordinal comparer. Lookups are case-sensitive: "business.currency" is
    /// found, but "Business.Currency" is not. Being frozen, the map is never changed after
    /// construction.
    /// </summary>
    private static readonly FrozenDictionary<string, SettingDefinition> ById;

    /// <summary>The shop's currency, by ISO code.</summary>
    public static SettingDefinition<string> BusinessCurrency { get; }

    /// <summary>The currency's minor-unit decimal places.</summary>
    public static SettingDefinition<long> BusinessCurrencyMinorUnits { get; }

    /// <summary>The shop's country, by ISO code.</summary>
    public static SettingDefinition<string> BusinessCountry { get; }

    /// <summary>The version up to which a country's defaults have been offered — <c>0</c> until they have been.</summary>
    public static SettingDefinition<long> BusinessCountryPresetVersion { get; }

    /// <summary>The shop's tax registration number; empty by default.</summary>
    public static SettingDefinition<string> BusinessTaxRegistrationNumber { get; }

    /// <summary>The shop's sales-tax number; empty by default.</summary>
    public static SettingDefinition<string> BusinessSalesTaxNumber { get; }

    /// <summary>The shop's drug licence number; empty by default.</summary>
    public static SettingDefinition<string> BusinessDrugLicenceNumber { get; }

    /// <summary>The pharmacist of record's name, on sale receipts; empty by default.</summary>
    public static SettingDefinition<string> BusinessPharmacistName { get; }

    /// <summary>The pharmacist's registration number, on sale receipts; empty by default.</summary>
    public static SettingDefinition<string> BusinessPharmacistRegistrationNumber { get; }

    /// <summary>The shop's IANA time zone — the wall clock its registers display by and its business days fall on.</summary>
    public static SettingDefinition<string> BusinessTimeZoneId { get; }

    /// <summary>Where the business day begins, in minutes past its zone's local midnight.</summary>
    public static SettingDefinition<long> BusinessDayBoundaryMinutes { get; }

    /// <summary>The first month of the fiscal year, 1 through 12.</summary>
    public static SettingDefinition<long> FinancialYearStartMonth { get; }

    /// <summary>The first day of the week for pickers and reports: 0 Sunday through 6 Saturday.</summary>
    public static SettingDefinition<long> FirstDayOfWeek { get; }

    /// <summary>The dashboard's tile layout, kept per user.</summary>
    public static SettingDefinition<string> DashboardLayout { get; }

    /// <summary>The saved price-list print setups, kept per user.</summary>
    public static SettingDefinition<string> PriceListPrintSetups { get; }

    /// <summary>The pattern every specific date in the shop renders with.</summary>
    public static SettingDefinition<string> DateFormat { get; }

    /// <summary>Every time reading in the shop on twelve-hour form (7:30 PM), or on twenty-four-hour form (19:30).</summary>
    public static SettingDefinition<bool> TwelveHourClock { get; }

    /// <summary>How every amount is presented.</summary>
    public static SettingDefinition<string> CurrencyPresentation { get; }

    /// <summary>The number of decimal places amounts are displayed with.</summary>
    public static SettingDefinition<long> DisplayDecimals { get; }

    /// <summary>How a figure's digits form digit-groups (98,765.43 or 9876543.21).</summary>
    public static SettingDefinition<string> DigitGrouping { get; }

    /// <summary>Which digits every amount is written in.</summary>
    public static SettingDefinition<string> DigitRendering { get; }

    /// <summary>How a negative sum is written.</summary>
    public static SettingDefinition<string> NegativeAmountForm { get; }

    /// <summary>A symbol shown for the shop's currency — empty keeps the currency's own presentation.</summary>
    public static SettingDefinition<string> CurrencySymbol { get; }

    /// <summary>Whether a shop-chosen symbol goes before the sum.</summary>
    public static SettingDefinition<bool> CurrencySymbolBefore { get; }

    /// <summary>Whether a shop-chosen symbol is set off by a space.</summary>
    public static SettingDefinition<bool> CurrencySymbolSpace { get; }

    /// <summary>The shop's own decimal separator.</summary>
    public static SettingDefinition<string> DecimalSeparator { get; }

    /// <summary>The shop's own digit-group separator.</summary>
    public static SettingDefinition<string> GroupSeparator { get; }

    /// <summary>The user's own choice of the application's language.</summary>
    public static SettingDefinition<string> InterfaceLanguage { get; }

    /// <summary>Whether an outbound stock movement may make a stock balance negative.</summary>
    public static SettingDefinition<string> NegativeStockPolicySetting { get; }

    /// <summary>What happens when money would go below zero.</summary>
    public static SettingDefinition<string> BelowZeroPolicySetting { get; }

    /// <summary>What happens when a customer's credit limit would be breached.</summary>
    public static SettingDefinition<string> CreditBreachPolicySetting { get; }

    /// <summary>The credit limit a new customer starts from, in the store's four-decimal units — zero for no limit.</summary>
    public static SettingDefinition<long> CreditDefaultLimitSetting { get; }

    /// <summary>The trade-in limit, in the store's four-decimal units — zero for no limit.</summary>
    public static SettingDefinition<long> TradeInLimitSetting { get; }

    /// <summary>How the shop values its stock — <c>weighted_average</c> is the only method offered.</summary>
    public static SettingDefinition<string> ValuationMethod { get; }

    /// <summary>Whether the shop is registered for tax.</summary>
    public static SettingDefinition<string> TaxRegistrationStatus { get; }

    /// <summary>Enter customer-facing prices as tax-inclusive amounts.</summary>
    public static SettingDefinition<bool> TaxInclusivePricing { get; }

    /// <summary>Switch the document amount to a round total.</summary>
    public static SettingDefinition<bool> RoundOffEnabled { get; }

    /// <summary>The document rounding step's chosen token.</summary>
    public static SettingDefinition<string> DocumentRoundOffStep { get; }

    /// <summary>Which way a document's rounding moves the total.</summary>
    public static SettingDefinition<string> DocumentRoundOffDirection { get; }

    /// <summary>The largest sum a document's round-off may take on or off, in the store's own units.</summary>
    public static SettingDefinition<long> DocumentRoundOffMaximumScaledUnits { get; }

    /// <summary>The user's preferred entry mode: touch mode opens line editing before adding a line.</summary>
    public static SettingDefinition<bool> TouchMode { get; }

    /// <summary>Require an open register session before cash moves — off by default.</summary>
    public static SettingDefinition<bool> RegisterSessionRequired { get; }

    /// <summary>Approve a session settlement whose variance is smaller than this sum — in the store's four-decimal units.</summary>
    public static SettingDefinition<long> SessionVarianceToleranceScaledUnits { get; }

    /// <summary>Settle a session against a blind count: the variance is revealed afterwards.</summary>
    public static SettingDefinition<bool> SessionBlindCount { get; }

    /// <summary>Cash-in's quick-pick reasons.</summary>
    public static SettingDefinition<string> CashInReasons { get; }

    /// <summary>The reasons offered for overriding an expiry check.</summary>
    public static SettingDefinition<string> ExpiryOverrideReasons { get; }

    /// <summary>Whether an expiry override requires a reason.</summary>
    public static SettingDefinition<bool> ExpiryOverrideReasonRequired { get; }

    /// <summary>Whether closing a register session needs approval.</summary>
    public static SettingDefinition<string> SessionCloseApproval { get; }

    /// <summary>Whether a session variance needs approval.</summary>
    public static SettingDefinition<string> SessionVarianceApproval { get; }

    /// <summary>Whether reopening a session needs approval, or is denied outright.</summary>
    public static SettingDefinition<string> SessionReopenApproval { get; }

    /// <summary>Require a name when holding a sale open — off by default.</summary>
    public static SettingDefinition<bool> HoldNameRequired { get; }

    /// <summary>Buy from customers — off by default.</summary>
    public static SettingDefinition<bool> BuyFromCustomers { get; }

    /// <summary>The navigation pages the sidebar hides — empty shows every page.</summary>
    public static SettingDefinition<string> NavigationHiddenPages { get; }

    /// <summary>Make a lot and an expiry mandatory before any stock is received — off by default.</summary>
    public static SettingDefinition<bool> ReceiveRequiresLotAndExpiry { get; }

    /// <summary>Show the price boxes above the purchase grid — on by default.</summary>
    public static SettingDefinition<bool> PurchaseShowPriceBoxes { get; }

    /// <summary>The token of the step every new purchase price is rounded to — five by default.</summary>
    public static SettingDefinition<string> PurchasePriceRoundStep { get; }

    /// <summary>Whether a purchase that carries a new MRP sets it on the lot — on by default.</summary>
    public static SettingDefinition<bool> PurchaseSetLotMrp { get; }

    /// <returns>The setting's wire value, or the built-in step when the row carries something unreadable.</returns>
    public static int PurchasePriceRoundStepValue(SettingValue value) =>
        value.Kind != SettingValueKind.Text ? 5 : PurchasePriceRoundStepValue(value.Text!);

    /// <returns>The wire token's step, or the built-in step for any token that is not one.</returns>
    public static int PurchasePriceRoundStepValue(string token) => token switch
    {
        PurchasePriceRoundStepOne => 1,
        PurchasePriceRoundStepTen => 10,
        _ => 5, // "5" and anything unreadable
    };

    /// <summary>The open-sale-order caution window in minutes.</summary>
    public static SettingDefinition<long> OpenOrderCautionMinutes { get; }

    /// <summary>Cash-out's quick-pick reasons.</summary>
    public static SettingDefinition<string> CashOutReasons { get; }

    /// <summary>The purchase return's reasons.</summary>
    public static SettingDefinition<string> PurchaseReturnReasons { get; }

    /// <summary>The excess a receipt may carry, as a whole percentage of the ordered quantity.</summary>
    public static SettingDefinition<long> OverReceiptTolerancePercent { get; }

    /// <summary>The cost above which a purchase order waits for approval — zero by default.</summary>
    public static SettingDefinition<long> PurchaseOrderApprovalThresholdScaledUnits { get; }

    /// <summary>The sale return's reasons, each marked with its destination (<c>:sellable</c>, <c>:quarantine</c>, <c>:write-off</c>).</summary>
    public static SettingDefinition<string> SaleReturnReasons { get; }

    /// <summary>Allow a return to settle as money back.</summary>
    public static SettingDefinition<bool> ReturnsAllowMoneyBack { get; }

    /// <summary>Allow a return to settle as store credit.</summary>
    public static SettingDefinition<bool> ReturnsAllowStoreCredit { get; }

    /// <summary>The default expiry of newly issued store credit.</summary>
    public static SettingDefinition<string> ReturnsDefaultExpiry { get; }

    /// <summary>The no-receipt return lane's mode — <c>off</c> by default.</summary>
    public static SettingDefinition<string> ReturnsNoReceiptMode { get; }

    /// <summary>The no-receipt lane's per-return amount limit, in the store's four-decimal units — 0 disables it.</summary>
    public static SettingDefinition<long> ReturnsNoReceiptLimitPerReturn { get; }

    /// <summary>The no-receipt lane's per-day amount limit, in the store's four-decimal units — 0 disables it.</summary>
    public static SettingDefinition<long> ReturnsNoReceiptLimitPerDay { get; }

    /// <summary>Whether the no-receipt lane checks that the goods were sold.</summary>
    public static SettingDefinition<bool> ReturnsNoReceiptSoldCheck { get; }

    /// <summary>The sold-check's lookback window in days.</summary>
    public static SettingDefinition<long> ReturnsNoReceiptLookbackDays { get; }

    /// <summary>Sale returns close after this many days — zero keeps no window.</summary>
    public static SettingDefinition<long> ReturnsWindowDays { get; }

    /// <summary>The payroll's weekly holidays, as comma-separated weekdays (0 Sunday through 6 Saturday).</summary>
    public static SettingDefinition<string> StaffPayWeeklyHoliday { get; }

    /// <summary>How a month's days are counted for pay.</summary>
    public static SettingDefinition<string> StaffPayMonthSplit { get; }

    /// <summary>A full working day in minutes — 540 by default, nine hours.</summary>
    public static SettingDefinition<long> StaffPayStandardDayMinutes { get; }

    /// <summary>A half working day in minutes — 270 by default.</summary>
    public static SettingDefinition<long> StaffPayHalfDayMinutes { get; }

    /// <summary>The extra pay for work on the weekly holiday.</summary>
    public static SettingDefinition<string> StaffPayHolidayWork { get; }

    /// <summary>A register sale may credit a named employee — off by default.</summary>
    public static SettingDefinition<bool> SalespersonCommission { get; }

    /// <summary>A new commission agreement's default rate, in hundredths of a percent — zero earns nothing until a rate is chosen.</summary>
    public static SettingDefinition<long> CommissionDefaultRate { get; }

    /// <summary>How many days a sale's commission waits before it counts as earned.</summary>
    public static SettingDefinition<long> CommissionHoldDays { get; }

    /// <summary>A new commission agreement's default basis.</summary>
    public static SettingDefinition<long> CommissionDefaultBasis { get; }

    /// <summary>A new commission agreement's default flat payment per qualifying sale, in the store's four-decimal units.</summary>
    public static SettingDefinition<long> CommissionDefaultFlat { get; }

    /// <summary>A sale return reverses the rate share — on by default.</summary>
    public static SettingDefinition<bool> CommissionDeductRateOnReturn { get; }

    /// <summary>A sale return reverses the flat share — on by default.</summary>
    public static SettingDefinition<bool> CommissionDeductFlatOnReturn { get; }

    /// <summary>The sale document design.</summary>
    public static SettingDefinition<string> InvoiceDesign { get; }

    /// <summary>Print the shop's logo on a sale document that has one.</summary>
    public static SettingDefinition<bool> InvoiceShowLogo { get; }

    /// <summary>Where a sale document's save-as-file action opens by default.</summary>
    public static SettingDefinition<string> InvoiceSaveFolder { get; }

    /// <summary>The register's drawer-count note denominations.</summary>
    public static SettingDefinition<string> DrawerCountNotes { get; }

    /// <summary>The register's drawer-count coin denominations.</summary>
    public static SettingDefinition<string> DrawerCountCoins { get; }

    /// <summary>Change rounding's chosen step token.</summary>
    public static SettingDefinition<string> ChangeRoundingStep { get; }

    /// <summary>Which way change rounding moves each amount.</summary>
    public static SettingDefinition<string> ChangeRoundingDirection { get; }

    /// <summary>The largest amount change rounding may move, in the store's own units.</summary>
    public static SettingDefinition<long> ChangeRoundingMaximumScaledUnits { get; }

    /// <summary>Cash quick-tender steps for this register, as comma-separated amounts.</summary>
    public static SettingDefinition<string> QuickTenderSteps { get; }

    /// <summary>Cash quick-tender denominations for this register — empty by default.</summary>
    public static SettingDefinition<string> QuickTenderDenominations { get; }

    /// <summary>Play a scan-confirmation tone on each successful scan.</summary>
    public static SettingDefinition<bool> ScanSound { get; }

    /// <summary>Start a cash tender prefilled with the sale total — off by default.</summary>
    public static SettingDefinition<bool> TenderPrefilled { get; }

    /// <summary>Ask for a line's quantity as the line is added — off by default.</summary>
    public static SettingDefinition<bool> AskQuantityOnAdd { get; }

    /// <summary>Copies of each sale's receipt the printer issues.</summary>
    public static SettingDefinition<long> ReceiptCopies { get; }

    /// <summary>Re-scanning a line's item adds to its quantity — on by default.</summary>
    public static SettingDefinition<bool> RepeatScanIncrements { get; }

    /// <summary>Sales may record an other item — on by default.</summary>
    public static SettingDefinition<bool> OtherItemEnabled { get; }

    /// <summary>Characters stripped from the front of each scanned code before it is looked up.</summary>
    public static SettingDefinition<string> ScanPrefixStrip { get; }

    /// <summary>Characters stripped from the end of each scanned code before it is looked up.</summary>
    public static SettingDefinition<string> ScanSuffixStrip { get; }

    /// <summary>Sales-document print policy for this register.</summary>
    public static SettingDefinition<string> PrintPolicy { get; }

    /// <summary>The amount against which a conditional print policy prints — in the store's own units.</summary>
    public static SettingDefinition<long> PrintPolicyThresholdScaledUnits { get; }

    /// <summary>Print each stocked line's batch on the sale receipt.</summary>
    public static SettingDefinition<bool> ReceiptShowsBatch { get; }

    /// <summary>
    /// Receipt layout style, limited to the ReceiptStyles.Tokens vocabulary and shipped as
    /// "standard". It is the first entry of ReceiptDesignSettings, the block the constructor
    /// registers together.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignStyle { get; }

    /// <summary>
    /// Receipt content choice, limited to ReceiptContents.Tokens and shipped as "auto".
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignContent { get; }

    /// <summary>
    /// Whether the receipt prints its logo; shipped on, Everyday tier.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignLogo { get; }

    /// <summary>
    /// Receipt logo size among "small", "medium" and the token held by KitchenQuantityLarge
    /// ("large"), shipped as "medium". The third option is the constant and not a literal, so
    /// changing KitchenQuantityLarge changes this vocabulary as well. Stored rows holding the old
    /// token would then fail the Choice validator.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignLogoSize { get; }

    /// <summary>
    /// Logo position, either "left" or "centre", shipped as "centre". Choice compares ordinally, so
    /// "center" or "Centre" is refused.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignLogoPosition { get; }

    /// <summary>
    /// Whether the shop-name block prints on the receipt; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignName { get; }

    /// <summary>
    /// Font for the receipt's shop name, limited to ReceiptFonts.NameTokens and shipped as
    /// "printer".
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignNameFont { get; }

    /// <summary>
    /// Font for ordinary receipt text, limited to ReceiptFonts.TextTokens and shipped as "printer".
    /// This list is separate from the name-font list, so a token valid for one setting is not
    /// checked against the other.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignTextFont { get; }

    /// <summary>
    /// Whether the shop name prints large; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignNameLarge { get; }

    /// <summary>
    /// Whether the shop name prints bold; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignNameBold { get; }

    /// <summary>
    /// Free text printed with the shop name, empty when shipped and capped at 80 characters by its
    /// validator.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignNameLine { get; }

    /// <summary>
    /// Switch for the Urdu shop name on the receipt; shipped off and kept in the Advanced tier,
    /// like the text it switches.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignNameUrduOn { get; }

    /// <summary>
    /// Urdu shop-name text, empty when shipped, capped at 80 characters and in the Advanced tier.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignNameUrdu { get; }

    /// <summary>
    /// Whether the address prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignAddress { get; }

    /// <summary>
    /// Whether the shop's tax numbers print; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignTaxNumbers { get; }

    /// <summary>
    /// Whether the drug licence prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignDrugLicence { get; }

    /// <summary>
    /// Whether the cashier prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignCashier { get; }

    /// <summary>
    /// Whether the customer prints; shipped off and placed in the Preset tier, not Everyday.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignCustomer { get; }

    /// <summary>
    /// Whether payments print; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignPayments { get; }

    /// <summary>
    /// Whether tax prints broken down by rate; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignTaxByRate { get; }

    /// <summary>
    /// How long item names are handled, among "wrap", "cut" and "short", shipped as "wrap".
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignLongNames { get; }

    /// <summary>
    /// Whether the SKU prints; shipped off.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignSku { get; }

    /// <summary>
    /// Whether the IMEI prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignImei { get; }

    /// <summary>
    /// Whether the serial prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignSerial { get; }

    /// <summary>
    /// Whether the item condition prints; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignCondition { get; }

    /// <summary>
    /// Receipt flag shipped on, in the Everyday tier.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignPta { get; }

    /// <summary>
    /// Whether the carrier prints; shipped off.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignCarrier { get; }

    /// <summary>
    /// Whether faults print; shipped off.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignFaults { get; }

    /// <summary>
    /// Whether the warranty prints; shipped off, Preset tier.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignWarranty { get; }

    /// <summary>
    /// Whether a barcode prints; shipped off, Preset tier.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignBarcode { get; }

    /// <summary>
    /// Whether MRP savings print; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignMrpSavings { get; }

    /// <summary>
    /// Whether a discount column prints; shipped off, Preset tier.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignDiscountColumn { get; }

    /// <summary>
    /// Whether the footer prints at all; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignFooter { get; }

    /// <summary>
    /// Footer text, one footer line per newline-separated part. Its validator allows at most six
    /// parts and 600 characters in total.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignFooterLines { get; }

    /// <summary>
    /// Kind of code printed on the receipt, limited to ReceiptCodes.KindTokens and shipped as "qr".
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignCodeKind { get; }

    /// <summary>
    /// Where that code is placed, limited to ReceiptCodes.PlaceTokens and shipped as "end".
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignCodePlace { get; }

    /// <summary>
    /// Comma-separated footer sizes, each a whole number from 1 to 3, with the whole text capped at
    /// 32 characters. An empty value passes because it yields no parts to check.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignFooterSizes { get; }
    /// <summary>
    /// Urdu footer text, at most three newline-separated lines and 400 characters, in the Advanced
    /// tier.
    /// </summary>
    public static SettingDefinition<string> ReceiptDesignFooterUrdu { get; }
    /// <summary>
    /// Whether footer lines are centred; shipped on.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignFooterCentred { get; }
    /// <summary>
    /// Whether the receipt code prints at all; shipped on. CodeKind and CodePlace describe the code
    /// it switches.
    /// </summary>
    public static SettingDefinition<bool> ReceiptDesignCode { get; }
    /// <summary>
    /// The 40 receipt-design definitions in one list, built in the constructor. The constructor
    /// registers them with a single AddRange, so their order in Definitions follows this list, not
    /// the order of the property declarations. The list has to be filled before that AddRange runs.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> ReceiptDesignSettings { get; }
    /// <summary>Free copies this register prints of a reprinted receipt.</summary>
    public static SettingDefinition<long> ReprintFreeCopies { get; }

    /// <summary>The shop's default tax group code — empty by default.</summary>
    public static SettingDefinition<string> TaxDefaultGroupCode { get; }

    /// <summary>A sale document ends with its amount in words — off by default.</summary>
    public static SettingDefinition<bool> DocumentAmountInWords { get; }

    /// <summary>The language sale documents print in: a language tag ("en", "ur-PK"), or <c>bilingual</c>.</summary>
    public static SettingDefinition<string> DocumentLanguage { get; }

    /// <summary>How a bilingual sale document's two halves are arranged: <c>Stacked</c> or <c>EnglishPrimary</c>.</summary>
    public static SettingDefinition<string> DocumentBilingualArrangement { get; }

    /// <returns>True when <paramref name="value"/> is <c>bilingual</c> or a language tag of letter-and-digit subtags whose first is two or three letters.</returns>
    private static bool IsDocumentLanguage(string value)
    {
        // The special token is compared ordinally, so only the exact lower-case "bilingual" takes
        // this path. "Bilingual" falls through to the tag rules and fails them, because its single
        // nine-letter subtag is longer than three letters.
        if (string.Equals(value, "bilingual", StringComparison.Ordinal))
        {
            return true;
        }

        // Bounds the whole text before splitting: "e" is refused here, as is anything over 35
        // characters. An empty string is refused at this step as well.
        if (value.Length is < 2 or > 35)
        {
            return false;
        }

        // Splits on hyphens, so "ur-PK" gives ["ur", "PK"]. A trailing hyphen, as in "en-", gives
        // an empty last subtag, which the next check refuses.
        var subtags = value.Split('-');
        // The first subtag must be two or three ASCII letters, and every subtag must be non-empty
        // and ASCII letters or digits. "en", "ur-PK" and "zh-Hant-TW" pass. "en_US" fails because
        // the underscore keeps it one five-character subtag. "12-PK" fails on its first subtag.
        return subtags[0].Length is >= 2 and <= 3
            && subtags[0].All(char.IsAsciiLetter)
            && subtags.All(subtag => subtag.Length > 0 && subtag.All(char.IsAsciiLetterOrDigit));
    }

    // ── per-alert preferences ──────────
    // Each alert's setting ids come from AlertDefinition.EnabledSettingIdOf /
    // ThresholdSettingIdOf, so the feed and a setting name alerts the same way.

    public static SettingDefinition<bool> AlertLowStockEnabled { get; }
    /// <summary>
    /// Out-of-stock alert switch; its id comes from
    /// AlertDefinition.EnabledSettingIdOf("out_of_stock") and it ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertOutOfStockEnabled { get; }
    /// <summary>
    /// Negative-stock alert switch; ships on and is one of the alert flags classed Notable, not
    /// Ordinary.
    /// </summary>
    public static SettingDefinition<bool> AlertNegativeStockEnabled { get; }
    /// <summary>
    /// Supplier-payments-due alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertSupplierPaymentsDueEnabled { get; }
    /// <summary>
    /// Number paired with the supplier-payments-due alert, shipped as 7. No validator is passed to
    /// Number for it.
    /// </summary>
    public static SettingDefinition<long> AlertSupplierPaymentsDueThreshold { get; }
    /// <summary>
    /// Register-left-open alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertRegisterLeftOpenEnabled { get; }
    /// <summary>
    /// Number paired with the register-left-open alert, shipped as 16. No validator is passed.
    /// </summary>
    public static SettingDefinition<long> AlertRegisterLeftOpenThreshold { get; }
    /// <summary>
    /// Stale-backup alert switch; ships on and is classed Notable.
    /// </summary>
    public static SettingDefinition<bool> AlertStaleBackupEnabled { get; }
    /// <summary>
    /// Number paired with the stale-backup alert, shipped as 3. No validator is passed.
    /// </summary>
    public static SettingDefinition<long> AlertStaleBackupThreshold { get; }
    /// <summary>
    /// Expiring-products alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertExpiringProductsEnabled { get; }
    /// <summary>
    /// Devices-to-complete alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertDevicesToCompleteEnabled { get; }
    /// <summary>
    /// Alert switch whose id is built from the "imported_products_never_stocked" key; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertImportedNeverStockedEnabled { get; }
    /// <summary>
    /// Expired-products alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertExpiredProductsEnabled { get; }
    /// <summary>
    /// Alert switch built from the "overdue_customer_payments" key, not from the property's own
    /// wording; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertCustomersOverdueEnabled { get; }
    /// <summary>
    /// Returns-without-receipt alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertReturnsWithoutReceiptEnabled { get; }
    /// <summary>
    /// Account-below-zero alert switch; ships on.
    /// </summary>
    public static SettingDefinition<bool> AlertAccountBelowZeroEnabled { get; }
    /// <summary>
    /// Seen-window length in days, shipped as 3 and accepted only from 1 to AlertSeenDaysMost (30).
    /// Zero and 31 are refused.
    /// </summary>
    public static SettingDefinition<long> AlertSeenDays { get; }
    /// <summary>
    /// User-scoped text shipped empty, with the literal id "alert.strip_hidden" and not an
    /// AlertDefinition id. Like every User-scoped row here, it is marked self-service at user
    /// scope.
    /// </summary>
    public static SettingDefinition<string> AlertStripHidden { get; }

    /// <summary>Alert when the shop has never set up a backup; off silences it.</summary>
    public static SettingDefinition<bool> AlertBackupNotSetUpEnabled { get; }

    /// <summary>Alert when a backup failed; off silences it.</summary>
    public static SettingDefinition<bool> AlertFailedBackupEnabled { get; }

    /// <summary>A held sale older than its window.</summary>
    public static SettingDefinition<bool> AlertHeldOrderStaleEnabled { get; }
    /// <summary>
    /// Number paired with the held-order-stale alert, shipped as 24. No validator is passed.
    /// </summary>
    public static SettingDefinition<long> AlertHeldOrderStaleThreshold { get; }

    /// <summary>Pending work the threshold has overtaken.</summary>
    public static SettingDefinition<bool> AlertStalledPendingWorkEnabled { get; }
    /// <summary>
    /// Number paired with the stalled-pending-work alert, shipped as 24. No validator is passed.
    /// </summary>
    public static SettingDefinition<long> AlertStalledPendingWorkThreshold { get; }

    /// <summary>Whether this register takes part in the shop's network — off by default.</summary>
    public static SettingDefinition<bool> BranchNetworkEnabled { get; }

    /// <summary>The coordinator's host name or IP address, dialled by a register that has not found it on the network.</summary>
    public static SettingDefinition<string> CoordinatorAddress { get; }

    /// <summary>Route this register's receipts to the shared counter printer — off by default.</summary>
    public static SettingDefinition<bool> ReceiptPrinterShared { get; }

    /// <summary>Print this register's receipts at all — on by default.</summary>
    public static SettingDefinition<bool> ReceiptPrintingEnabled { get; }

    /// <summary>Open the till drawer on a sale after its receipt prints — on by default.</summary>
    public static SettingDefinition<bool> DrawerOpensOnSale { get; }

    /// <summary>Drive a connected customer display at all — off by default.</summary>
    public static SettingDefinition<bool> CustomerDisplayEnabled { get; }

    /// <summary>The index of the monitor this register renders its customer display on — per-workstation.</summary>
    public static SettingDefinition<long> CustomerDisplayScreenIndex { get; }

    /// <summary>The customer display's language, by culture name.</summary>
    public static SettingDefinition<string> CustomerDisplayLanguage { get; }

    /// <summary>The idle line a register shows when no sale is in progress.</summary>
    public static SettingDefinition<string> CustomerDisplayIdleMessage { get; }

    /// <summary>Relay the sale to a customer character display over a network socket — off by default.</summary>
    public static SettingDefinition<bool> CustomerDisplayCharacterEnabled { get; }

    /// <summary>The character display's network host name or IP address.</summary>
    public static SettingDefinition<string> CustomerDisplayCharacterHost { get; }

    /// <summary>The socket port the character display listens on — 9100 by default.</summary>
    public static SettingDefinition<long> CustomerDisplayCharacterPort { get; }

    /// <summary>The monitor the customer display renders on for this workstation.</summary>
    public static SettingDefinition<string> CustomerDisplayMonitorId { get; }

    /// <summary>The monitor the sales display opens on for this workstation.</summary>
    public static SettingDefinition<string> SalesDisplayMonitorId { get; }

    /// <summary>
    /// Customer display layout among "list", "spotlight", "tiles", "split" and the empty token,
    /// shipped empty. The empty string is a listed option, which is why Choice accepts it as the
    /// default.
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayLayout { get; }

    /// <summary>
    /// Detail level of the customer display among "simple", "standard", "full" and "custom",
    /// shipped as "standard".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayDetailPreset { get; }

    /// <summary>
    /// A token, not a flag: discounts show per "line" (the shipped value) or only in the "total".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayShowDiscounts { get; }

    /// <summary>
    /// Tax on the customer display per "line", in the "total" (shipped) or "off".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayShowTax { get; }

    /// <summary>
    /// Whether unit prices show; shipped on.
    /// </summary>
    public static SettingDefinition<bool> CustomerDisplayShowUnitPrice { get; }

    /// <summary>
    /// Whether savings show; shipped on.
    /// </summary>
    public static SettingDefinition<bool> CustomerDisplayShowSavings { get; }

    /// <summary>
    /// Whether the item count shows; shipped on.
    /// </summary>
    public static SettingDefinition<bool> CustomerDisplayShowItemCount { get; }

    /// <summary>
    /// Whether the customer shows; shipped off.
    /// </summary>
    public static SettingDefinition<bool> CustomerDisplayShowCustomer { get; }

    /// <summary>
    /// Customer display theme, "light" (shipped) or "dark".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayTheme { get; }

    /// <summary>
    /// Display scale as a percentage token from "25" to "150", shipped as "100". Tokens are
    /// compared as exact text, so "100.0" or "100%" is refused.
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayScale { get; }

    /// <summary>Show the logo in the customer display's idle head.</summary>
    public static SettingDefinition<bool> CustomerDisplayShowLogo { get; }

    /// <summary>The customer display's own logo, base-64 in this row; empty by default.</summary>
    public static SettingDefinition<string> CustomerDisplayLogoImage { get; }

    /// <summary>How large among the display's own steps the logo image is.</summary>
    public static SettingDefinition<string> CustomerDisplayLogoSize { get; }

    /// <summary>Show the shop's display-name line in the idle head.</summary>
    public static SettingDefinition<bool> CustomerDisplayShowShopName { get; }

    /// <summary>The shop's display name.</summary>
    public static SettingDefinition<string> CustomerDisplayShopName { get; }

    /// <summary>
    /// Size step for the shop name, drawn from CustomerDisplayTextSizeChoices and shipped as "100".
    /// The same array serves the Urdu name, idle and Urdu idle sizes, so editing it changes all
    /// four vocabularies.
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayShopNameSize { get; }

    /// <summary>The shop's display name in Urdu — empty shows nothing in that tongue.</summary>
    public static SettingDefinition<string> CustomerDisplayShopNameUrdu { get; }

    /// <summary>
    /// Size step for the Urdu shop name, from the shared text-size array, shipped as "100".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayShopNameUrduSize { get; }

    /// <summary>Show the shop's display name in Urdu only, hiding the English name.</summary>
    public static SettingDefinition<bool> CustomerDisplayShopNameUrduOnly { get; }

    /// <summary>
    /// Size step for the idle message, from the shared text-size array, shipped as "100".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayIdleSize { get; }

    /// <summary>The idle message in Urdu.</summary>
    public static SettingDefinition<string> CustomerDisplayIdleMessageUrdu { get; }

    /// <summary>
    /// Size step for the Urdu idle message, from the shared text-size array, shipped as "100".
    /// </summary>
    public static SettingDefinition<string> CustomerDisplayIdleUrduSize { get; }

    /// <returns>True when <paramref name="text"/> is exactly two upper-case ASCII letters.</returns>
    private static bool IsCountryCode(string text) =>
        text.Length == 2 && text.All(c => c is >= 'A' and <= 'Z');

    /// <summary>
    /// Name of the kitchen ticket printer, kept per register and shipped empty. No validator is
    /// passed.
    /// </summary>
    public static SettingDefinition<string> KitchenTicketPrinter { get; }

    /// <summary>
    /// Quantity print size on kitchen tickets, KitchenQuantityLarge (shipped) or
    /// KitchenQuantityExtraLarge. Unlike the printer it is Business-scoped, so it is shared across
    /// registers.
    /// </summary>
    public static SettingDefinition<string> KitchenTicketQuantitySize { get; }

    /// <summary>
    /// Whether the kitchen slip shows the round, time and server line; shipped on.
    /// </summary>
    public static SettingDefinition<bool> KitchenTicketShowsRoundTimeServer { get; }

    /// <summary>
    /// Whether the kitchen slip shows the order number; shipped on.
    /// </summary>
    public static SettingDefinition<bool> KitchenTicketShowsOrderNumber { get; }

    /// <summary>Every setting the kitchen-printing family owns — its printer, its quantity size, and the slip's two context lines.</summary>
    public static IReadOnlyList<string> KitchenTicketSettingIds { get; }

    /// <summary>Every setting the customer display tab owns.</summary>
    public static IReadOnlyList<string> CustomerDisplayTabSettingIds { get; }

    /// <summary>Every setting the catalog declares.</summary>
    public static IReadOnlyList<SettingDefinition> All => Definitions;

    /// <summary>The number of declared settings — the size of <see cref="All"/>.</summary>
    public static int Count => Definitions.Length;

    /// <summary>Whether <paramref name="id"/> names a declared setting.</summary>
    public static bool IsDeclared(string id) => id is not null && ById.ContainsKey(id);

    /// <summary>
    /// The setting declared under <paramref name="id"/>, or null when the catalog declares
    /// none.
    /// </summary>
    public static SettingDefinition? Find(string id) =>
        id is not null && ById.TryGetValue(id, out var found) ? found : null;

    /// <summary>
    /// Builds a boolean definition of kind Flag, reading with AsFlag and writing with
    /// SettingValue.FromFlag. It takes no validator, unlike Number and Text.
    /// </summary>
    private static SettingDefinition<bool> Flag(
        string id,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        bool shippedDefault,
        bool restartRequired = false,
        bool selfServiceAtUserScope = false)
        => new(id, SettingValueKind.Flag, group, narrowestScope, permission, consequence, tier, shippedDefault,
            value => value.AsFlag(), SettingValue.FromFlag, restartRequired, selfServiceAtUserScope);

    /// <summary>
    /// Builds a long definition of kind Number, reading with AsNumber and writing with
    /// SettingValue.FromNumber. A range, when the caller supplies one, is passed on as the named
    /// validate argument.
    /// </summary>
    private static SettingDefinition<long> Number(
        string id,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        long shippedDefault,
        bool restartRequired = false,
        bool selfServiceAtUserScope = false,
        Func<SettingValue, bool>? validate = null)
        => new(id, SettingValueKind.Number, group, narrowestScope, permission, consequence, tier, shippedDefault,
            value => value.AsNumber(), SettingValue.FromNumber, restartRequired, selfServiceAtUserScope,
            validate: validate);

    /// <summary>
    /// Builds a string definition of kind Text. Its shipped default is nullable, unlike Choice,
    /// whose default must match one of the options and so cannot be null.
    /// </summary>
    private static SettingDefinition<string> Text(
        string id,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        string? shippedDefault,
        bool restartRequired = false,
        bool selfServiceAtUserScope = false,
        Func<SettingValue, bool>? validate = null)
        => new(id, SettingValueKind.Text, group, narrowestScope, permission, consequence, tier, shippedDefault,
            value => value.AsText(), SettingValue.FromText, restartRequired, selfServiceAtUserScope,
            validate: validate);

    /// <summary>
    /// A closed vocabulary of tokens: the shipped default must be one of the options, and a
    /// candidate outside the options is not a valid value.
    /// </summary>
    private static SettingDefinition<string> Choice(
        string id,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        string shippedDefault,
        IReadOnlyList<string> options,
        bool restartRequired = false)
    {
        // The default is checked ordinally against the options while the catalog is being built.
        // If it fails, the exception is thrown inside the static constructor and surfaces as a
        // TypeInitializationException on the first touch of SettingsCatalog. That stops every
        // setting lookup, not just this one.
        if (!options.Contains(shippedDefault, StringComparer.Ordinal))
        {
            // The message is formatted with the invariant culture, so it reads the same whatever
            // the thread's culture is.
            throw new ArgumentException(
                FormattableString.Invariant($"'{id}' ships '{shippedDefault}', which is not one of its options."),
                nameof(shippedDefault));
        }

        // Passes false for selfServiceAtUserScope, so no Choice setting is self-service. It also
        // passes the options along with a validator that closes over the same list. A candidate
        // passes only on an exact ordinal match: with options ["light", "dark"], "dark" passes and
        // "Dark" fails.
        return new(
            id, SettingValueKind.Text, group, narrowestScope, permission, consequence, tier,
            shippedDefault,
            value => value.AsText(),
            SettingValue.FromText,
            restartRequired,
            false,
            options,
            value => options.Contains(value.AsText(), StringComparer.Ordinal));
    }

    /// <summary>
    /// Runs once, before the first use of any member, and assigns every property in sequence.
    /// Anything that reads a property, such as the derived lists and the definitions list, must
    /// come after that property's assignment, or it reads null.
    /// </summary>
    static SettingsCatalog()
    {
        // The shipped currency code is taken from FormatProfile.Default, so the catalog default
        // and the formatting default name the same currency. Candidates must satisfy
        // Currency.IsIsoCode. The row is classed Irreversible.
        BusinessCurrency = Text(
            "business.currency",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Irreversible,
            SettingTier.Onboarding,
            FormatProfile.Default.Currency.Code,
            validate: value => Currency.IsIsoCode(value.AsText()));

        // The shipped decimal places also come from FormatProfile.Default's currency, so they
        // agree with the default currency code. Currency.IsTradeableMinorUnits gates each
        // candidate.
        BusinessCurrencyMinorUnits = Number(
            "business.currency_minor_units",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Irreversible,
            SettingTier.Onboarding,
            FormatProfile.Default.Currency.DecimalPlaces,
            validate: value => Currency.IsTradeableMinorUnits(value.AsNumber()));

        // Ships "PK". IsCountryCode accepts exactly two upper-case ASCII letters, so "pk", "PAK"
        // and "P1" are all refused.
        BusinessCountry = Text(
            "business.country",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            "PK",
            validate: value => IsCountryCode(value.AsText()));

        // Ships 0, meaning no country defaults have been offered yet. No validator is passed, so
        // any long is accepted here.
        BusinessCountryPresetVersion = Number(
            "business.country_preset_version",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            0);

        // Ships empty; whether a candidate can be stored is decided entirely by
        // TaxRegistrationRule.CanHold.
        BusinessTaxRegistrationNumber = Text(
            "business.tax_registration_number",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => TaxRegistrationRule.CanHold(value.AsText()));

        // A candidate passes unless the Digits input rule's result reports Blocks. Only a blocking
        // result refuses it.
        BusinessSalesTaxNumber = Text(
            "business.sales_tax_number",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => !InputRules.For(InputKind.Digits).Validate(value.AsText()).Blocks);

        // Ships empty; the validator caps the licence number at 60 characters.
        BusinessDrugLicenceNumber = Text(
            "business.drug_licence_number",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => value.AsText().Length <= 60);

        // Ships empty; the validator caps the name at 80 characters.
        BusinessPharmacistName = Text(
            "business.pharmacist_name",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => value.AsText().Length <= 80);

        // Ships empty; the validator caps the registration number at 40 characters.
        BusinessPharmacistRegistrationNumber = Text(
            "business.pharmacist_registration_number",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => value.AsText().Length <= 40);

        // Ships "Asia/Karachi". A candidate is accepted only when BusinessTimeZone.TryResolve can
        // resolve it, and the resolved zone is discarded. The row is classed Notable.
        BusinessTimeZoneId = Text(
            "business.timezone",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Onboarding,
            "Asia/Karachi",
            validate: value => BusinessTimeZone.TryResolve(value.AsText(), out _));

        // Ships 0, so the business day starts at local midnight. A value of 240 would start it at
        // 04:00. No validator is passed, so the range is not checked here.
        BusinessDayBoundaryMinutes = Number(
            "business.day_boundary_minutes",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Irreversible,
            SettingTier.Onboarding,
            0);

        // Ships 7, the seventh month on the summary's 1-to-12 scale. No range validator is passed.
        FinancialYearStartMonth = Number(
            "business.financial_year_start_month",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Irreversible,
            SettingTier.Onboarding,
            7);

        // Ships 1, which is Monday on the 0-Sunday scale. It sits in the Formats group at the
        // Advanced tier.
        FirstDayOfWeek = Number(
            "business.first_day_of_week",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            1);

        // User-scoped and marked self-service, as is each User-scoped row in this catalog
        // (DashboardLayout, PriceListPrintSetups, InterfaceLanguage, TouchMode, AlertStripHidden).
        // Ships empty with no validator.
        DashboardLayout = Text(
            "dashboard.layout",
            SettingGroup.Formats,
            SettingScope.User,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            string.Empty,
            selfServiceAtUserScope: true);

        // User-scoped self-service text, shipped empty with no validator, like the dashboard
        // layout above.
        PriceListPrintSetups = Text(
            "pricelist.print_setups",
            SettingGroup.Formats,
            SettingScope.User,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            string.Empty,
            selfServiceAtUserScope: true);

        // Ships "d MMM yyyy": day without a leading zero, abbreviated month name, four-digit year.
        // No validator is passed, so the pattern is not checked here.
        DateFormat = Text(
            "business.date_format",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            "d MMM yyyy");

        // Ships on, so times show in twelve-hour form until the shop changes it.
        TwelveHourClock = Flag(
            "business.twelve_hour_clock",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            true);

        // The default is the name of FormatProfile.Default's presentation member, and the
        // validator accepts what Enum.TryParse can read. The shipped value therefore passes its
        // own check.
        CurrencyPresentation = Text(
            "business.currency_presentation",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            FormatProfile.Default.Presentation.ToString(),
            validate: value => Enum.TryParse<CurrencyPresentation>(value.AsText(), out _));

        // Ships FormatProfile.Default's display decimals; no validator is passed.
        DisplayDecimals = Number(
            "business.display_decimals",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            FormatProfile.Default.DisplayDecimals);

        // Same pattern as the presentation row, for GroupingStyle: an enum name shipped from
        // FormatProfile.Default and checked with Enum.TryParse.
        DigitGrouping = Text(
            "business.digit_grouping",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            FormatProfile.Default.Grouping.ToString(),
            validate: value => Enum.TryParse<GroupingStyle>(value.AsText(), out _));

        // Same pattern again, for DigitScript.
        DigitRendering = Text(
            "business.digit_rendering",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            FormatProfile.Default.Digits.ToString(),
            validate: value => Enum.TryParse<DigitScript>(value.AsText(), out _));

        // Same pattern again, for NegativeForm.
        NegativeAmountForm = Text(
            "business.negative_amount_form",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            FormatProfile.Default.Negative.ToString(),
            validate: value => Enum.TryParse<NegativeForm>(value.AsText(), out _));

        // Ships empty, which keeps the currency's own presentation. A candidate must satisfy
        // FormatProfileResolver.IsCurrencySymbol.
        CurrencySymbol = Text(
            "business.currency_symbol",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            string.Empty,
            validate: value => FormatProfileResolver.IsCurrencySymbol(value.AsText()));

        // Ships on: a shop-chosen symbol goes before the sum.
        CurrencySymbolBefore = Flag(
            "business.currency_symbol_before",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            true);

        // Ships on: a shop-chosen symbol is set off by a space.
        CurrencySymbolSpace = Flag(
            "business.currency_symbol_space",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            true);

        // The default is FormatProfile.Default's decimal separator turned to text. A candidate
        // must be one of FormatProfile.DecimalSeparators, as judged by IsSeparator.
        DecimalSeparator = Text(
            "business.decimal_separator",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            FormatProfile.Default.DecimalSeparator.ToString(),
            validate: value => FormatProfileResolver.IsSeparator(value.AsText(), FormatProfile.DecimalSeparators));

        // Mirrors the decimal separator row, checked against FormatProfile.GroupSeparators.
        GroupSeparator = Text(
            "business.group_separator",
            SettingGroup.Formats,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            FormatProfile.Default.GroupSeparator.ToString(),
            validate: value => FormatProfileResolver.IsSeparator(value.AsText(), FormatProfile.GroupSeparators));

        // User-scoped self-service, shipped as "en". Unlike DocumentLanguage, no validator is
        // passed, so the tag shape is not checked here.
        InterfaceLanguage = Text(
            "user.interface_language",
            SettingGroup.Shop,
            SettingScope.User,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            "en",
            selfServiceAtUserScope: true);

        // The options are NegativeStock.All mapped through TokenOf, and the default is the token
        // for Allowed. If Allowed's token ever stops appearing in that mapping, Choice throws
        // during construction.
        NegativeStockPolicySetting = Choice(
            "inventory.negative_stock_policy",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            NegativeStock.TokenOf(NegativeStockPolicy.Allowed),
            [.. NegativeStock.All.Select(NegativeStock.TokenOf)]);

        // The options are BelowZeroGuard.All mapped through TokenOf, with Ask's token as the
        // default, so it carries the same build-time check.
        BelowZeroPolicySetting = Choice(
            "money.below_zero_policy",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Onboarding,
            BelowZeroGuard.TokenOf(BelowZeroPolicy.Ask),
            [.. BelowZeroGuard.All.Select(BelowZeroGuard.TokenOf)]);

        // The vocabulary is every CreditCheck token, and the default is WarnOnly's token.
        CreditBreachPolicySetting = Choice(
            "customer.credit_breach_policy",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Onboarding,
            CreditCheck.TokenOf(CreditBreachPolicy.WarnOnly),
            [.. CreditCheck.All.Select(CreditCheck.TokenOf)]);

        // Ships 0, meaning no limit. Negative candidates are refused. In four-decimal units,
        // 50000000 would be a limit of 5000.
        CreditDefaultLimitSetting = Number(
            "customer.credit_default_limit_e4",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            0,
            validate: value => value.AsNumber() >= 0L);

        // Ships 0, meaning no limit; the same non-negative rule and four-decimal scale apply as
        // for the credit limit.
        TradeInLimitSetting = Number(
            "sales.trade_in_limit_e4",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            0,
            validate: value => value.AsNumber() >= 0L);

        // A one-option Choice, so "weighted_average" is both the only valid value and the default.
        // It is classed Irreversible.
        ValuationMethod = Choice(
            "inventory.valuation_method",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Irreversible,
            SettingTier.Advanced,
            "weighted_average",
            ["weighted_average"]);

        // Guarded by the "settings.tax" permission, not SettingsManage. The only values are
        // "not_registered" (shipped) and "registered".
        TaxRegistrationStatus = Choice(
            "tax.registration_status",
            SettingGroup.Tax,
            SettingScope.Business,
            PermissionKey.For("settings.tax"),
            ConsequenceClass.Notable,
            SettingTier.Onboarding,
            "not_registered",
            ["not_registered", "registered"]);

        // Ships off. It is classed Irreversible and needs the "settings.tax" permission.
        TaxInclusivePricing = Flag(
            "tax.inclusive_pricing",
            SettingGroup.Tax,
            SettingScope.Business,
            PermissionKey.For("settings.tax"),
            ConsequenceClass.Irreversible,
            SettingTier.Everyday,
            false);

        // Ships off, so documents keep their exact total until the shop enables round-off.
        RoundOffEnabled = Flag(
            "pos.round_off_enabled",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            false);

        // Uses ChangeRoundingSettings.StepTokens, the same vocabulary as change rounding, but it
        // is a separate row. The default "none" must be in that list or construction throws.
        DocumentRoundOffStep = Choice(
            "pos.round_off_step",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "none",
            ChangeRoundingSettings.StepTokens);

        // Uses the shared direction vocabulary and ships "nearest".
        DocumentRoundOffDirection = Choice(
            "pos.round_off_direction",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "nearest",
            ChangeRoundingSettings.DirectionTokens);

        // Ships 100000. On the _e4 scale used by the four-decimal settings that is 10 whole units.
        // No validator is passed.
        DocumentRoundOffMaximumScaledUnits = Number(
            "pos.round_off_max_e4",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            100000);

        // User-scoped self-service and shipped off, so each user starts in the ordinary entry
        // mode.
        TouchMode = Flag(
            "pos.touch_mode",
            SettingGroup.Selling,
            SettingScope.User,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false,
            selfServiceAtUserScope: true);

        // Ships off, so cash can move without an open register session.
        RegisterSessionRequired = Flag(
            "pos.register_session_required",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            false);

        // Register-scoped, so each register may differ. It ships 1000000, which in four-decimal
        // units is 100. No validator is passed.
        SessionVarianceToleranceScaledUnits = Number(
            "pos.session_variance_tolerance_e4",
            SettingGroup.Till,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            1000000);

        // Register-scoped and shipped on, so settlements are blind unless a register turns this
        // off.
        SessionBlindCount = Flag(
            "pos.session_blind_count",
            SettingGroup.Till,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            true);

        // Ships five reasons separated by "|". No validator is passed, so the format is not
        // checked here.
        ExpiryOverrideReasons = Text(
            "inventory.expiry_override_reasons",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            "Customer was told and accepted it|Sold at a markdown|Shop or staff use|Supplier will credit it|Other");

        // Ships on, so an expiry override needs a reason unless the shop relaxes it.
        ExpiryOverrideReasonRequired = Flag(
            "inventory.expiry_override_reason_required",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            true);

        // Ships pipe-separated entries, each a label, "=" and a number. No validator is passed.
        CashInReasons = Text(
            "cash.in_reasons",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "Opening float top-up=1900|Owner investment=3000|Transfer from another register=1900|Transfer from safe or bank=1900|Customer payment outside a sale=1200|Other=1900");

        // Register-scoped, between "always_allow" (shipped) and "always_require".
        SessionCloseApproval = Choice(
            "pos.session_close_approval",
            SettingGroup.Till,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "always_allow",
            ["always_allow", "always_require"]);

        // Register-scoped, with the same two tokens and default as close approval.
        SessionVarianceApproval = Choice(
            "pos.session_variance_approval",
            SettingGroup.Till,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "always_allow",
            ["always_allow", "always_require"]);

        // Business-scoped, unlike the other two approvals. Its vocabulary has no allow token:
        // "always_require" is shipped and "always_deny" is the only alternative.
        SessionReopenApproval = Choice(
            "pos.session_reopen_approval",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "always_require",
            ["always_require", "always_deny"]);

        // Ships off and sits in the Preset tier.
        HoldNameRequired = Flag(
            "pos.hold_name_required",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            false);

        // Ships off and sits in the Preset tier; it is placed in the Policies group.
        BuyFromCustomers = Flag(
            "purchasing.buy_from_customers",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            false);

        // Ships empty, which shows every page. The validator caps the text at 256 characters.
        NavigationHiddenPages = Text(
            "navigation.hidden_pages",
            SettingGroup.Shop,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            string.Empty,
            validate: value => value.AsText().Length <= 256);

        // Ships off, so stock can be received without a lot and expiry.
        ReceiveRequiresLotAndExpiry = Flag(
            "purchase.receive_requires_lot_and_expiry",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        // Ships on, so the price boxes show above the purchase grid.
        PurchaseShowPriceBoxes = Flag(
            "purchase.show_price_boxes",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // The options are the three step constants, and the default is PurchasePriceRoundStepFive.
        // PurchasePriceRoundStepValue turns a stored token into 1, 5 or 10, and anything else into
        // 5.
        PurchasePriceRoundStep = Choice(
            "purchase.price_round_step",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            PurchasePriceRoundStepFive,
            [PurchasePriceRoundStepOne, PurchasePriceRoundStepFive, PurchasePriceRoundStepTen]);

        // Ships on, so a new MRP on a purchase is also set on the lot.
        PurchaseSetLotMrp = Flag(
            "purchase.set_lot_mrp_with_new_mrp",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Ships 20 minutes; no validator is passed.
        OpenOrderCautionMinutes = Number(
            "pos.open_order_caution_minutes",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            20);

        // Same "label=number" pipe format as the cash-in reasons, with eight entries. No validator
        // is passed.
        CashOutReasons = Text(
            "cash.out_reasons",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "Petty cash or expense=5000|Supplier payment=2000|Bank deposit=1100|Transfer to another register=1900|Transfer to safe=1900|Owner drawing=3100|Refund outside a sale=4100|Other=1900");

        // Ships seven pipe-separated reasons; no validator is passed.
        PurchaseReturnReasons = Text(
            "purchase.return_reasons",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            "Damaged|Expired|Wrong item|Excess supply|Quality issue|Price dispute|Other");

        // Ships 10 and accepts 0 to 100 inclusive. With 50 ordered, 10 per cent would allow 5 in
        // excess.
        OverReceiptTolerancePercent = Number(
            "purchase.over_receipt_tolerance_percent",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            10,
            validate: value => value.AsNumber() is >= 0L and <= 100L);

        // Ships 0 and refuses negative candidates.
        PurchaseOrderApprovalThresholdScaledUnits = Number(
            "purchase.order_approval_threshold",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            0,
            validate: value => value.AsNumber() >= 0L);

        // Needs the fully qualified TalroVia.Domain.Sales.SaleReturnReasons, because inside this
        // class the plain name refers to the property. It reads value.Text with an empty fallback
        // and refuses any value that parses to no reasons. Each shipped reason carries a
        // ":sellable", ":quarantine" or ":write-off" destination.
        SaleReturnReasons = Text(
            "sales.return_reasons",
            SettingGroup.Policies,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            "Defective:quarantine|Wrong item:sellable|Changed mind:sellable|Damaged:quarantine|Incorrect quantity:sellable|Warranty:quarantine|Expired:write-off|Other:sellable",
            validate: value => TalroVia.Domain.Sales.SaleReturnReasons.Parse(value.Text ?? string.Empty).Count > 0);

        // Ships on, so returns may settle as money back.
        ReturnsAllowMoneyBack = Flag(
            "returns.allow_money_back",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Ships off, so returns do not settle as store credit until enabled.
        ReturnsAllowStoreCredit = Flag(
            "returns.allow_store_credit",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        // The options come from StoreCreditExpiry.Tokens and the default is the token for the None
        // kind.
        ReturnsDefaultExpiry = Choice(
            "returns.default_expiry",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            StoreCreditExpiry.TokenOf(StoreCreditExpiryKind.None),
            StoreCreditExpiry.Tokens);

        // Ships "off", which must be among NoReceiptModes.Tokens or construction throws.
        ReturnsNoReceiptMode = Choice(
            "returns.no_receipt_mode",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "off",
            NoReceiptModes.Tokens);

        // Ships 50000000, which is 5000 in four-decimal units. It must be non-negative, and 0
        // disables the limit.
        ReturnsNoReceiptLimitPerReturn = Number(
            "returns.no_receipt_limit_return",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            50000000,
            validate: value => value.AsNumber() >= 0L);

        // Ships 250000000, which is 25000 in four-decimal units and five times the per-return
        // default. It must be non-negative.
        ReturnsNoReceiptLimitPerDay = Number(
            "returns.no_receipt_limit_day",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            250000000,
            validate: value => value.AsNumber() >= 0L);

        // Ships on, so the no-receipt lane checks that the goods were sold.
        ReturnsNoReceiptSoldCheck = Flag(
            "returns.no_receipt_sold_check",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Ships 365 and accepts 1 to 3650 days. Zero is refused, so the lookback cannot be empty.
        ReturnsNoReceiptLookbackDays = Number(
            "returns.no_receipt_lookback_days",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            365,
            validate: value => value.AsNumber() is >= 1L and <= 3650L);

        // Ships 0, which keeps no window, and accepts 0 to 365.
        ReturnsWindowDays = Number(
            "returns.window_days",
            SettingGroup.Returns,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            0,
            validate: value => value.AsNumber() is >= 0L and <= 365L);

        // Ships "0", which is Sunday on the 0-Sunday scale. StaffPayRuleTokens.TryParseWeekdays
        // must accept the text, and its parsed result is discarded.
        StaffPayWeeklyHoliday = Text(
            "staffpay.weekly_holiday",
            SettingGroup.StaffPay,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "0",
            validate: value => StaffPayRuleTokens.TryParseWeekdays(value.AsText(), out _));

        // Ships "month_less_weekly_holiday" from StaffPayRuleTokens.MonthSplits.
        StaffPayMonthSplit = Choice(
            "staffpay.month_split",
            SettingGroup.StaffPay,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "month_less_weekly_holiday",
            StaffPayRuleTokens.MonthSplits);

        // Ships 540 minutes (nine hours) and accepts 1 to 1440, since 24 × 60 is one full day.
        StaffPayStandardDayMinutes = Number(
            "staffpay.standard_day_minutes",
            SettingGroup.StaffPay,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            540,
            validate: value => value.AsNumber() is >= 1L and <= 24L * 60L);

        // Ships 270, half the standard-day default. It has its own 1-to-1440 range and is not
        // checked against the standard-day value.
        StaffPayHalfDayMinutes = Number(
            "staffpay.half_day_minutes",
            SettingGroup.StaffPay,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            270,
            validate: value => value.AsNumber() is >= 1L and <= 24L * 60L);

        // Ships "no_extra" from StaffPayRuleTokens.HolidayWorks, at the Advanced tier.
        StaffPayHolidayWork = Choice(
            "staffpay.holiday_work",
            SettingGroup.StaffPay,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            "no_extra",
            StaffPayRuleTokens.HolidayWorks);

        // Ships off, so register sales credit no employee until enabled.
        SalespersonCommission = Flag(
            "pos.salesperson_commission",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            false);

        // Hundredths of a per cent from 0 to 10000, where 10000 is 100 per cent and 250 is 2.5 per
        // cent. It ships 0.
        CommissionDefaultRate = Number(
            "pay.commission_default_rate",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            0,
            validate: value => value.AsNumber() is >= 0L and <= 10000L);

        // Only 0, 7, 14 or 30 pass the pattern, so 10 or 21 is refused. It ships 7.
        CommissionHoldDays = Number(
            "pay.commission_hold_days",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            7,
            validate: value => value.AsNumber() is 0L or 7L or 14L or 30L);

        // Only 1 or 2 pass; it ships 1.
        CommissionDefaultBasis = Number(
            "pay.commission_default_basis",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            1,
            validate: value => value.AsNumber() is 1L or 2L);

        // Ships 0 and accepts up to 1_000_000_000_000, which in four-decimal units is 100,000,000.
        CommissionDefaultFlat = Number(
            "pay.commission_default_flat_e4",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            0,
            validate: value => value.AsNumber() is >= 0L and <= 1_000_000_000_000L);

        // Ships on.
        CommissionDeductRateOnReturn = Flag(
            "pay.commission_deduct_rate_on_return",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            true);

        // Ships on; it is set independently of the rate-share row above.
        CommissionDeductFlatOnReturn = Flag(
            "pay.commission_deduct_flat_on_return",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            true);

        // Guarded by the "settings.receipt" permission. It ships "standard" from
        // InvoiceDesignTokens.Designs.
        InvoiceDesign = Choice(
            "invoice.design",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "standard",
            InvoiceDesignTokens.Designs);

        // Ships on; classed Trivial.
        InvoiceShowLogo = Flag(
            "invoice.show_logo",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            true);

        // Ships empty and caps the path text at 400 characters.
        InvoiceSaveFolder = Text(
            "invoice.save_folder",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= 400);

        // Ships seven note values separated by commas. CashDenominations.IsReadable must accept a
        // candidate.
        DrawerCountNotes = Text(
            "pos.drawer_count_notes",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            "5000,1000,500,100,50,20,10",
            validate: value => CashDenominations.IsReadable(value.AsText()));

        // Ships four coin values, with the same readability check as the notes.
        DrawerCountCoins = Text(
            "pos.drawer_count_coins",
            SettingGroup.Till,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Onboarding,
            "10,5,2,1",
            validate: value => CashDenominations.IsReadable(value.AsText()));

        // Shares its step vocabulary with the document round-off step but is a separate row, so
        // changing one leaves the other as it is. It ships "none".
        ChangeRoundingStep = Choice(
            "pos.change_rounding_step",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "none",
            ChangeRoundingSettings.StepTokens);

        // Ships "nearest", from the shared direction tokens.
        ChangeRoundingDirection = Choice(
            "pos.change_rounding_direction",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            "nearest",
            ChangeRoundingSettings.DirectionTokens);

        // Ships 100000, the same figure as the document round-off maximum. No validator is passed.
        ChangeRoundingMaximumScaledUnits = Number(
            "pos.change_rounding_max_e4",
            SettingGroup.Money,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Advanced,
            100000);

        // Register-scoped and shipped as five comma-separated amounts. Unlike the drawer-count
        // rows, no validator is passed.
        QuickTenderSteps = Text(
            "pos.quick_tender_steps",
            SettingGroup.Money,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            "50,100,500,1000,5000");

        // Register-scoped, shipped empty, no validator.
        QuickTenderDenominations = Text(
            "pos.quick_tender_denominations",
            SettingGroup.Money,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            string.Empty);

        // Register-scoped and shipped on.
        ScanSound = Flag(
            "pos.scan_sound",
            SettingGroup.Selling,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            true);

        // Register-scoped and shipped off.
        TenderPrefilled = Flag(
            "pos.tender_prefilled",
            SettingGroup.Selling,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Everyday,
            false);

        // Register-scoped, shipped off, Preset tier.
        AskQuantityOnAdd = Flag(
            "pos.ask_quantity_on_add",
            SettingGroup.Selling,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Preset,
            false);

        // Register-scoped and shipped as 1 copy. It needs "settings.receipt", and no validator is
        // passed.
        ReceiptCopies = Number(
            "pos.receipt_copies",
            SettingGroup.Receipts,
            SettingScope.Register,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            1);

        // Business-scoped and shipped on, so a re-scan raises the existing line's quantity.
        RepeatScanIncrements = Flag(
            "pos.repeat_scan_increments",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            true);

        // Ships on, so sales may record an other item.
        OtherItemEnabled = Flag(
            "pos.other_item_enabled",
            SettingGroup.Selling,
            SettingScope.Business,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Register-scoped and shipped empty, so scanned codes are looked up unchanged until a
        // prefix is set.
        ScanPrefixStrip = Text(
            "pos.scan_prefix_strip",
            SettingGroup.Scanning,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            string.Empty);

        // The suffix counterpart of the prefix row: register-scoped and shipped empty.
        ScanSuffixStrip = Text(
            "pos.scan_suffix_strip",
            SettingGroup.Scanning,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Trivial,
            SettingTier.Advanced,
            string.Empty);

        // Register-scoped, with PrintPolicyDecision.Tokens as the vocabulary, shipped as "always".
        PrintPolicy = Choice(
            "pos.print_policy",
            SettingGroup.Receipts,
            SettingScope.Register,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "always",
            PrintPolicyDecision.Tokens);

        // Ships 0, is register-scoped and has no validator. It pairs with the print policy's
        // conditional tokens.
        PrintPolicyThresholdScaledUnits = Number(
            "pos.print_policy_threshold_e4",
            SettingGroup.Receipts,
            SettingScope.Register,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            0);

        // Receipt flag shipped off at the Preset tier. It is not part of ReceiptDesignSettings, so
        // it is registered through the initial definitions list instead.
        ReceiptShowsBatch = Flag(
            "printing.receipt_shows_batch",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Preset,
            false);

        // Every receipt-design row from here to the end of the block shares the Receipts group,
        // Business scope, the "settings.receipt" permission and the Ordinary class. Only the tier,
        // default and vocabulary differ.
        ReceiptDesignStyle = Choice(
            "receipt.design.style",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "standard",
            ReceiptStyles.Tokens);
        ReceiptDesignContent = Choice(
            "receipt.design.content",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "auto",
            ReceiptContents.Tokens);
        ReceiptDesignLogo = Flag("receipt.design.logo", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignLogoSize = Choice("receipt.design.logo_size", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, "medium", ["small", "medium", KitchenQuantityLarge]);
        ReceiptDesignLogoPosition = Choice("receipt.design.logo_position", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, "centre", ["left", "centre"]);
        ReceiptDesignName = Flag("receipt.design.name", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignNameFont = Choice(
            "receipt.design.name_font",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "printer",
            ReceiptFonts.NameTokens);
        ReceiptDesignTextFont = Choice(
            "receipt.design.text_font",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "printer",
            ReceiptFonts.TextTokens);
        ReceiptDesignNameLarge = Flag("receipt.design.name_large", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignNameBold = Flag("receipt.design.name_bold", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignNameLine = Text("receipt.design.name_line", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, string.Empty, validate: value => value.AsText().Length <= 80);
        ReceiptDesignNameUrduOn = Flag("receipt.design.name_urdu_on", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Advanced, false);
        ReceiptDesignNameUrdu = Text("receipt.design.name_urdu", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Advanced, string.Empty, validate: value => value.AsText().Length <= 80);
        ReceiptDesignAddress = Flag("receipt.design.address", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignTaxNumbers = Flag("receipt.design.tax_numbers", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignDrugLicence = Flag("receipt.design.drug_licence", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignCashier = Flag("receipt.design.cashier", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignCustomer = Flag("receipt.design.customer", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Preset, false);
        ReceiptDesignPayments = Flag("receipt.design.payments", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignTaxByRate = Flag("receipt.design.tax_by_rate", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignLongNames = Choice("receipt.design.long_names", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, "wrap", ["wrap", "cut", "short"]);
        ReceiptDesignSku = Flag("receipt.design.sku", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, false);
        ReceiptDesignImei = Flag("receipt.design.imei", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignSerial = Flag("receipt.design.serial", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignCondition = Flag("receipt.design.condition", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignPta = Flag("receipt.design.pta", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignCarrier = Flag("receipt.design.carrier", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, false);
        ReceiptDesignFaults = Flag("receipt.design.faults", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, false);
        ReceiptDesignWarranty = Flag("receipt.design.warranty", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Preset, false);
        ReceiptDesignBarcode = Flag("receipt.design.barcode", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Preset, false);
        ReceiptDesignMrpSavings = Flag("receipt.design.mrp_savings", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignDiscountColumn = Flag("receipt.design.discount_column", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Preset, false);
        ReceiptDesignFooter = Flag("receipt.design.footer", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        // Splitting on '\n' counts lines, so empty text counts as one. Six lines have five
        // newlines; a trailing newline after the sixth makes seven parts and is refused.
        ReceiptDesignFooterLines = Text(
            "receipt.design.footer_lines",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Split('\n').Length <= 6 && value.AsText().Length <= 600);
        ReceiptDesignCodeKind = Choice(
            "receipt.design.code_kind",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "qr",
            ReceiptCodes.KindTokens);
        ReceiptDesignCodePlace = Choice(
            "receipt.design.code_place",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "end",
            ReceiptCodes.PlaceTokens);
        // Parses each comma-separated part with NumberStyles.None and the invariant culture, then
        // requires 1 to 3. "1,2,3" and "1,,2" pass because empty parts are dropped. "1, 2" fails
        // because NumberStyles.None allows no space, and "4" fails the range.
        ReceiptDesignFooterSizes = Text(
            "receipt.design.footer_sizes",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= 32 && value.AsText().Split(',', StringSplitOptions.RemoveEmptyEntries).All(part => int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var t) && t is >= 1 and <= 3));
        // Same newline counting as the footer lines, but with a limit of three lines and 400
        // characters, at the Advanced tier.
        ReceiptDesignFooterUrdu = Text(
            "receipt.design.footer_urdu",
            SettingGroup.Receipts,
            SettingScope.Business,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            string.Empty,
            validate: value => value.AsText().Split('\n').Length <= 3 && value.AsText().Length <= 400);
        ReceiptDesignFooterCentred = Flag("receipt.design.footer_centred", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        ReceiptDesignCode = Flag("receipt.design.code", SettingGroup.Receipts, SettingScope.Business, PermissionKey.For("settings.receipt"), ConsequenceClass.Ordinary, SettingTier.Everyday, true);
        // Lists the 40 receipt-design rows in the order they take in Definitions. Here the code
        // switch precedes its kind and place, and the footer rows are grouped, which differs from
        // the order they were assigned above.
        ReceiptDesignSettings =
        [
            ReceiptDesignStyle,
            ReceiptDesignContent,
            ReceiptDesignLogo,
            ReceiptDesignLogoSize,
            ReceiptDesignLogoPosition,
            ReceiptDesignName,
            ReceiptDesignNameFont,
            ReceiptDesignTextFont,
            ReceiptDesignNameLarge,
            ReceiptDesignNameBold,
            ReceiptDesignNameLine,
            ReceiptDesignNameUrduOn,
            ReceiptDesignNameUrdu,
            ReceiptDesignAddress,
            ReceiptDesignTaxNumbers,
            ReceiptDesignDrugLicence,
            ReceiptDesignCashier,
            ReceiptDesignCustomer,
            ReceiptDesignPayments,
            ReceiptDesignTaxByRate,
            ReceiptDesignLongNames,
            ReceiptDesignSku,
            ReceiptDesignImei,
            ReceiptDesignSerial,
            ReceiptDesignCondition,
            ReceiptDesignPta,
            ReceiptDesignCarrier,
            ReceiptDesignFaults,
            ReceiptDesignWarranty,
            ReceiptDesignBarcode,
            ReceiptDesignMrpSavings,
            ReceiptDesignDiscountColumn,
            ReceiptDesignFooter,
            ReceiptDesignFooterLines,
            ReceiptDesignFooterSizes,
            ReceiptDesignFooterUrdu,
            ReceiptDesignFooterCentred,
            ReceiptDesignCode,
            ReceiptDesignCodeKind,
            ReceiptDesignCodePlace,
        ];

        // Register-scoped and shipped as 1 free copy. It is classed Notable, unlike ReceiptCopies,
        // and no validator is passed.
        ReprintFreeCopies = Number(
            "pos.reprint_free_copies",
            SettingGroup.Receipts,
            SettingScope.Register,
            PermissionKey.For("settings.receipt"),
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            1);

        // Ships empty and needs "settings.tax". No validator is passed.
        TaxDefaultGroupCode = Text(
            "tax.default_group_code",
            SettingGroup.Tax,
            SettingScope.Business,
            PermissionKey.For("settings.tax"),
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            string.Empty);

        // One of only three Branch-scoped rows in the catalog, all in the documents family. It
        // ships off.
        DocumentAmountInWords = Flag(
            "documents.amount_in_words",
            SettingGroup.Formats,
            SettingScope.Branch,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        // Branch-scoped and shipped "en". IsDocumentLanguage accepts "bilingual" or a
        // letter-and-digit tag, so "ur-PK" passes and "en_US" does not.
        DocumentLanguage = Text(
            "documents.language",
            SettingGroup.Formats,
            SettingScope.Branch,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "en",
            validate: value => IsDocumentLanguage(value.AsText()));

        // Checked by an exact pattern match, not Choice, so only "Stacked" (shipped) or
        // "EnglishPrimary" passes. "stacked" is refused.
        DocumentBilingualArrangement = Text(
            "documents.bilingual_arrangement",
            SettingGroup.Formats,
            SettingScope.Branch,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            "Stacked",
            validate: value => value.AsText() is "Stacked" or "EnglishPrimary");

        // Alert flags take their ids from AlertDefinition.EnabledSettingIdOf and their thresholds
        // from ThresholdSettingIdOf, so the feed and the catalog build the same id from one key.
        // Every alert flag here ships on.
        AlertLowStockEnabled = Flag(AlertDefinition.EnabledSettingIdOf("low_stock"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertOutOfStockEnabled = Flag(AlertDefinition.EnabledSettingIdOf("out_of_stock"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertNegativeStockEnabled = Flag(AlertDefinition.EnabledSettingIdOf("negative_stock"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Notable, SettingTier.Advanced, true);
        AlertSupplierPaymentsDueEnabled = Flag(AlertDefinition.EnabledSettingIdOf("supplier_payments_due"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        // Threshold built from the same "supplier_payments_due" key as its flag, so the two stay
        // paired by id. It ships 7.
        AlertSupplierPaymentsDueThreshold = Number(AlertDefinition.ThresholdSettingIdOf("supplier_payments_due"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 7);
        AlertRegisterLeftOpenEnabled = Flag(AlertDefinition.EnabledSettingIdOf("register_left_open"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        // Ships 16; no validator is passed.
        AlertRegisterLeftOpenThreshold = Number(AlertDefinition.ThresholdSettingIdOf("register_left_open"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 16);
        AlertStaleBackupEnabled = Flag(AlertDefinition.EnabledSettingIdOf("stale_backup"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Notable, SettingTier.Advanced, true);
        // Ships 3; this threshold is Ordinary although its flag is Notable.
        AlertStaleBackupThreshold = Number(AlertDefinition.ThresholdSettingIdOf("stale_backup"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 3);
        AlertExpiringProductsEnabled = Flag(AlertDefinition.EnabledSettingIdOf("expiring_products"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertDevicesToCompleteEnabled = Flag(AlertDefinition.EnabledSettingIdOf("devices_to_complete"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertImportedNeverStockedEnabled = Flag(AlertDefinition.EnabledSettingIdOf("imported_products_never_stocked"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertExpiredProductsEnabled = Flag(AlertDefinition.EnabledSettingIdOf("expired_products"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertCustomersOverdueEnabled = Flag(AlertDefinition.EnabledSettingIdOf("overdue_customer_payments"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertReturnsWithoutReceiptEnabled = Flag(AlertDefinition.EnabledSettingIdOf("returns_without_receipt"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        AlertAccountBelowZeroEnabled = Flag(AlertDefinition.EnabledSettingIdOf("account_below_zero"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        // The only alert number with a validator: 1 to AlertSeenDaysMost inclusive, shipped as 3.
        AlertSeenDays = Number("alert.seen_days", SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 3, validate: value => value.AsNumber() is >= 1L and <= AlertSeenDaysMost);
        // Uses a literal id, not AlertDefinition, and is the only User-scoped alert row.
        AlertStripHidden = Text("alert.strip_hidden", SettingGroup.Policies, SettingScope.User, Permissions.SettingsManage, ConsequenceClass.Trivial, SettingTier.Everyday, string.Empty, selfServiceAtUserScope: true);
        // Classed Notable, like the failed-backup flag that follows.
        AlertBackupNotSetUpEnabled = Flag(AlertDefinition.EnabledSettingIdOf("backup_not_set_up"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Notable, SettingTier.Advanced, true);
        AlertFailedBackupEnabled = Flag(AlertDefinition.EnabledSettingIdOf("failed_backup"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Notable, SettingTier.Advanced, true);
        AlertHeldOrderStaleEnabled = Flag(AlertDefinition.EnabledSettingIdOf("held_order_stale"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, true);
        // Ships 24 for the held-order alert, with no validator.
        AlertHeldOrderStaleThreshold = Number(AlertDefinition.ThresholdSettingIdOf("held_order_stale"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 24);
        AlertStalledPendingWorkEnabled = Flag(AlertDefinition.EnabledSettingIdOf("stalled_pending_work"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Notable, SettingTier.Advanced, true);
        // Ships 24 for stalled pending work, with no validator.
        AlertStalledPendingWorkThreshold = Number(AlertDefinition.ThresholdSettingIdOf("stalled_pending_work"), SettingGroup.Policies, SettingScope.Business, Permissions.SettingsManage, ConsequenceClass.Ordinary, SettingTier.Advanced, 24);

        // Register-scoped and shipped off, so each register joins the network only when enabled.
        // It is classed Notable.
        BranchNetworkEnabled = Flag(
            "network.enabled",
            SettingGroup.Shop,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            false);

        // Register-scoped and shipped empty. NetworkAddress.IsStorable decides whether a host name
        // or IP text can be kept.
        CoordinatorAddress = Text(
            "network.coordinator_address",
            SettingGroup.Shop,
            SettingScope.Register,
            Permissions.SettingsManage,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            string.Empty,
            validate: value => NetworkAddress.IsStorable(value.AsText()));

        // Guarded by SettingsHardware, not SettingsManage, as are the other printing and hardware
        // rows that follow. It ships off.
        ReceiptPrinterShared = Flag(
            "printing.receipt_printer_shared",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            false);

        // Register-scoped and shipped on.
        ReceiptPrintingEnabled = Flag(
            "printing.receipt_printing_enabled",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            true);

        // Business-scoped, unlike the two printing rows before it, so all registers share it. It
        // ships on.
        DrawerOpensOnSale = Flag(
            "printing.drawer_opens_on_sale",
            SettingGroup.Receipts,
            SettingScope.Business,
            Permissions.SettingsHardware,
            ConsequenceClass.Notable,
            SettingTier.Everyday,
            true);

        // Register-scoped and shipped off; it opens the customer display tab's id list.
        CustomerDisplayEnabled = Flag(
            "hardware.customer_display.enabled",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        // Ships 1 and is register-scoped. It is not in CustomerDisplayTabSettingIds.
        CustomerDisplayScreenIndex = Number(
            "hardware.customer_display.screen_index",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            1);

        // Ships "en" with no validator, so the culture name is not checked here.
        CustomerDisplayLanguage = Text(
            "hardware.customer_display.language",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "en");

        // Ships empty with no length validator, unlike the Urdu idle message, which is capped at
        // 80.
        CustomerDisplayIdleMessage = Text(
            "hardware.customer_display.idle_message",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty);

        // Advanced tier and shipped off; the host and port that follow are used with it.
        CustomerDisplayCharacterEnabled = Flag(
            "hardware.customer_display.character_display_enabled",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            false);

        // Ships empty with no validator, unlike CoordinatorAddress.
        CustomerDisplayCharacterHost = Text(
            "hardware.customer_display.character_display_host",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            string.Empty);

        // Ships 9100 with no validator, so the port's range is not checked here.
        CustomerDisplayCharacterPort = Number(
            "hardware.customer_display.character_display_port",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Advanced,
            9100);

        // Register-scoped and shipped empty.
        CustomerDisplayMonitorId = Text(
            "hardware.customer_display.monitor_id",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty);

        // Register-scoped and shipped empty, yet listed among the customer display tab's ids.
        SalesDisplayMonitorId = Text(
            "hardware.sales_display.monitor_id",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty);

        // The empty default passes Choice's own check only because "" is the first option.
        CustomerDisplayLayout = Choice(
            "hardware.customer_display.layout",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            ["", "list", "spotlight", "tiles", "split"]);

        CustomerDisplayDetailPreset = Choice(
            "hardware.customer_display.detail_preset",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "standard",
            ["simple", "standard", "full", "custom"]);

        CustomerDisplayShowDiscounts = Choice(
            "hardware.customer_display.show_discounts",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "line",
            ["line", "total"]);

        CustomerDisplayShowTax = Choice(
            "hardware.customer_display.show_tax",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "total",
            ["line", "total", "off"]);

        CustomerDisplayShowUnitPrice = Flag(
            "hardware.customer_display.show_unit_price",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        CustomerDisplayShowSavings = Flag(
            "hardware.customer_display.show_savings",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        CustomerDisplayShowItemCount = Flag(
            "hardware.customer_display.show_item_count",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        CustomerDisplayShowCustomer = Flag(
            "hardware.customer_display.show_customer",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        CustomerDisplayTheme = Choice(
            "hardware.customer_display.theme",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "light",
            ["light", "dark"]);

        // Thirteen percentage tokens; "100" is both the default and a listed option.
        CustomerDisplayScale = Choice(
            "hardware.customer_display.scale",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            ["25", "33", "40", "50", "60", "67", "75", "80", "90", "100", "110", "125", "150"]);

        CustomerDisplayShowLogo = Flag(
            "hardware.customer_display.show_logo",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Caps the base-64 text at CustomerDisplayLogoMaximumEncodedLength: (262144 + 2) / 3 × 4 =
        // 87382 × 4 = 349528 characters, enough for a 256 KiB file.
        CustomerDisplayLogoImage = Text(
            "hardware.customer_display.logo_image",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= CustomerDisplayLogoMaximumEncodedLength);

        // Ships "100" from CustomerDisplayLogoSizeChoices, which runs from "50" to "300".
        CustomerDisplayLogoSize = Choice(
            "hardware.customer_display.logo_size",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            CustomerDisplayLogoSizeChoices);

        CustomerDisplayShowShopName = Flag(
            "hardware.customer_display.show_shop_name",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Ships empty and caps the name at 80 characters.
        CustomerDisplayShopName = Text(
            "hardware.customer_display.shop_name",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= 80);

        // Ships "100" from the shared text-size array, which runs from "60" to "200".
        CustomerDisplayShopNameSize = Choice(
            "hardware.customer_display.shop_name_size",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            CustomerDisplayTextSizeChoices);

        // Ships empty, caps the text at 80 characters and, when empty, shows no Urdu name.
        CustomerDisplayShopNameUrdu = Text(
            "hardware.customer_display.shop_name_urdu",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= 80);

        CustomerDisplayShopNameUrduSize = Choice(
            "hardware.customer_display.shop_name_urdu_size",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            CustomerDisplayTextSizeChoices);

        // Ships off, so the English name stays visible by default.
        CustomerDisplayShopNameUrduOnly = Flag(
            "hardware.customer_display.shop_name_urdu_only",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            false);

        CustomerDisplayIdleSize = Choice(
            "hardware.customer_display.idle_size",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            CustomerDisplayTextSizeChoices);

        // Ships empty and caps the text at 80 characters.
        CustomerDisplayIdleMessageUrdu = Text(
            "hardware.customer_display.idle_message_urdu",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty,
            validate: value => value.AsText().Length <= 80);

        CustomerDisplayIdleUrduSize = Choice(
            "hardware.customer_display.idle_urdu_size",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            "100",
            CustomerDisplayTextSizeChoices);

        // Register-scoped and shipped empty, under the SettingsHardware permission.
        KitchenTicketPrinter = Text(
            "kitchen.ticket_printer",
            SettingGroup.Receipts,
            SettingScope.Register,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            string.Empty);

        // The default is KitchenQuantityLarge, which must also be among its two options or
        // construction throws.
        KitchenTicketQuantitySize = Choice(
            "kitchen.ticket_quantity_size",
            SettingGroup.Receipts,
            SettingScope.Business,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            KitchenQuantityLarge,
            [KitchenQuantityLarge, KitchenQuantityExtraLarge]);

        KitchenTicketShowsRoundTimeServer = Flag(
            "kitchen.ticket_shows_round_time_server",
            SettingGroup.Receipts,
            SettingScope.Business,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        KitchenTicketShowsOrderNumber = Flag(
            "kitchen.ticket_shows_order_number",
            SettingGroup.Receipts,
            SettingScope.Business,
            Permissions.SettingsHardware,
            ConsequenceClass.Ordinary,
            SettingTier.Everyday,
            true);

        // Reads the ids of the four kitchen definitions, so it must run after all four are
        // assigned. Before that they are null and reading Id throws.
        KitchenTicketSettingIds =
        [
            KitchenTicketPrinter.Id,
            KitchenTicketQuantitySize.Id,
            KitchenTicketShowsRoundTimeServer.Id,
            KitchenTicketShowsOrderNumber.Id,
        ];

        // Thirty ids read from definitions assigned above. The order is the tab's, not the
        // registration order, and the screen index row is not included.
        CustomerDisplayTabSettingIds =
        [
            CustomerDisplayEnabled.Id,
            CustomerDisplayMonitorId.Id,
            SalesDisplayMonitorId.Id,
            CustomerDisplayLayout.Id,
            CustomerDisplayDetailPreset.Id,
            CustomerDisplayShowDiscounts.Id,
            CustomerDisplayShowTax.Id,
            CustomerDisplayShowUnitPrice.Id,
            CustomerDisplayShowSavings.Id,
            CustomerDisplayShowItemCount.Id,
            CustomerDisplayShowCustomer.Id,
            CustomerDisplayTheme.Id,
            CustomerDisplayScale.Id,
            CustomerDisplayIdleMessage.Id,
            CustomerDisplayLanguage.Id,
            CustomerDisplayShowLogo.Id,
            CustomerDisplayLogoImage.Id,
            CustomerDisplayLogoSize.Id,
            CustomerDisplayShowShopName.Id,
            CustomerDisplayShopName.Id,
            CustomerDisplayShopNameSize.Id,
            CustomerDisplayShopNameUrdu.Id,
            CustomerDisplayShopNameUrduSize.Id,
            CustomerDisplayShopNameUrduOnly.Id,
            CustomerDisplayIdleSize.Id,
            CustomerDisplayIdleMessageUrdu.Id,
            CustomerDisplayIdleUrduSize.Id,
            CustomerDisplayCharacterEnabled.Id,
            CustomerDisplayCharacterHost.Id,
            CustomerDisplayCharacterPort.Id,
        ];

        // Starts the registration list, whose order becomes the order of All. Blocks are appended
        // below, and a new definition must be added here or it is never registered.
        List<SettingDefinition> definitions =
        [
            BusinessCurrency,
            BusinessCountry,
            BusinessCountryPresetVersion,
            BusinessTaxRegistrationNumber,
            BusinessSalesTaxNumber,
            BusinessDrugLicenceNumber,
            BusinessPharmacistName,
            BusinessPharmacistRegistrationNumber,
            BusinessCurrencyMinorUnits,
            BusinessTimeZoneId,
            BusinessDayBoundaryMinutes,
            FinancialYearStartMonth,
            FirstDayOfWeek,
            DashboardLayout,
            PriceListPrintSetups,
            DateFormat,
            TwelveHourClock,
            CurrencyPresentation,
            DisplayDecimals,
            DigitGrouping,
            DigitRendering,
            NegativeAmountForm,
            CurrencySymbol,
            CurrencySymbolBefore,
            CurrencySymbolSpace,
            DecimalSeparator,
            GroupSeparator,
            InterfaceLanguage,
            NegativeStockPolicySetting,
            BelowZeroPolicySetting,
            CreditBreachPolicySetting,
            CreditDefaultLimitSetting,
            TradeInLimitSetting,
            ValuationMethod,
            TaxRegistrationStatus,
            TaxInclusivePricing,
            TaxDefaultGroupCode,
            RoundOffEnabled,
            DocumentRoundOffStep,
            DocumentRoundOffDirection,
            DocumentRoundOffMaximumScaledUnits,
            TouchMode,
            RegisterSessionRequired,
            SessionVarianceToleranceScaledUnits,
            SessionBlindCount,
            SessionCloseApproval,
            SessionVarianceApproval,
            SessionReopenApproval,
            CashInReasons,
            CashOutReasons,
            ExpiryOverrideReasons,
            ExpiryOverrideReasonRequired,
            ReceiptShowsBatch,
        ];

        // Registers all 40 receipt-design rows in ReceiptDesignSettings order. That property must
        // already be assigned, or AddRange receives null.
        definitions.AddRange(ReceiptDesignSettings);

        // Purchase, return, selling and till rows follow one by one, in an order unrelated to the
        // property declarations.
        definitions.Add(PurchaseReturnReasons);
        definitions.Add(OverReceiptTolerancePercent);
        definitions.Add(PurchaseOrderApprovalThresholdScaledUnits);
        definitions.Add(SaleReturnReasons);
        definitions.Add(ReturnsAllowMoneyBack);
        definitions.Add(ReturnsAllowStoreCredit);
        definitions.Add(ReturnsDefaultExpiry);
        definitions.Add(ReturnsNoReceiptMode);
        definitions.Add(ReturnsNoReceiptLimitPerReturn);
        definitions.Add(ReturnsNoReceiptLimitPerDay);
        definitions.Add(ReturnsNoReceiptSoldCheck);
        definitions.Add(ReturnsNoReceiptLookbackDays);
        definitions.Add(ReturnsWindowDays);
        definitions.Add(HoldNameRequired);
        definitions.Add(BuyFromCustomers);
        definitions.Add(NavigationHiddenPages);
        definitions.Add(ReceiveRequiresLotAndExpiry);
        definitions.Add(PurchaseShowPriceBoxes);
        definitions.Add(PurchasePriceRoundStep);
        definitions.Add(PurchaseSetLotMrp);
        definitions.Add(OpenOrderCautionMinutes);
        definitions.Add(DrawerCountNotes);
        definitions.Add(DrawerCountCoins);
        definitions.Add(ChangeRoundingStep);
        definitions.Add(ChangeRoundingDirection);
        definitions.Add(ChangeRoundingMaximumScaledUnits);
        definitions.Add(QuickTenderSteps);
        definitions.Add(QuickTenderDenominations);
        definitions.Add(ScanSound);
        definitions.Add(TenderPrefilled);
        definitions.Add(AskQuantityOnAdd);
        definitions.Add(ReceiptCopies);
        definitions.Add(RepeatScanIncrements);
        definitions.Add(OtherItemEnabled);
        definitions.Add(ScanPrefixStrip);
        definitions.Add(ScanSuffixStrip);
        definitions.Add(PrintPolicy);
        definitions.Add(PrintPolicyThresholdScaledUnits);
        definitions.Add(ReprintFreeCopies);
        definitions.Add(DocumentAmountInWords);
        definitions.Add(DocumentLanguage);
        definitions.Add(DocumentBilingualArrangement);
        // The alert rows are registered here, with the backup-not-set-up flag placed after the
        // stale-backup pair.
        definitions.Add(AlertLowStockEnabled);
        definitions.Add(AlertOutOfStockEnabled);
        definitions.Add(AlertNegativeStockEnabled);
        definitions.Add(AlertSupplierPaymentsDueEnabled);
        definitions.Add(AlertSupplierPaymentsDueThreshold);
        definitions.Add(AlertRegisterLeftOpenEnabled);
        definitions.Add(AlertRegisterLeftOpenThreshold);
        definitions.Add(AlertStaleBackupEnabled);
        definitions.Add(AlertStaleBackupThreshold);
        definitions.Add(AlertBackupNotSetUpEnabled);
        definitions.Add(AlertExpiringProductsEnabled);
        definitions.Add(AlertExpiredProductsEnabled);
        definitions.Add(AlertCustomersOverdueEnabled);
        definitions.Add(AlertReturnsWithoutReceiptEnabled);
        definitions.Add(AlertAccountBelowZeroEnabled);
        definitions.Add(AlertDevicesToCompleteEnabled);
        definitions.Add(AlertImportedNeverStockedEnabled);
        definitions.Add(AlertSeenDays);
        definitions.Add(AlertStripHidden);
        definitions.Add(AlertFailedBackupEnabled);
        definitions.Add(AlertHeldOrderStaleEnabled);
        definitions.Add(AlertHeldOrderStaleThreshold);
        definitions.Add(AlertStalledPendingWorkEnabled);
        definitions.Add(AlertStalledPendingWorkThreshold);
        definitions.Add(BranchNetworkEnabled);
        definitions.Add(CoordinatorAddress);
        definitions.Add(ReceiptPrinterShared);
        definitions.Add(ReceiptPrintingEnabled);
        definitions.Add(DrawerOpensOnSale);
        // The customer display rows are registered in an order that differs from
        // CustomerDisplayTabSettingIds and includes the screen index.
        definitions.Add(CustomerDisplayEnabled);
        definitions.Add(CustomerDisplayScreenIndex);
        definitions.Add(CustomerDisplayLanguage);
        definitions.Add(CustomerDisplayIdleMessage);
        definitions.Add(CustomerDisplayCharacterEnabled);
        definitions.Add(CustomerDisplayCharacterHost);
        definitions.Add(CustomerDisplayCharacterPort);
        definitions.Add(CustomerDisplayMonitorId);
        definitions.Add(SalesDisplayMonitorId);
        definitions.Add(CustomerDisplayLayout);
        definitions.Add(CustomerDisplayDetailPreset);
        definitions.Add(CustomerDisplayShowDiscounts);
        definitions.Add(CustomerDisplayShowTax);
        definitions.Add(CustomerDisplayShowUnitPrice);
        definitions.Add(CustomerDisplayShowSavings);
        definitions.Add(CustomerDisplayShowItemCount);
        definitions.Add(CustomerDisplayShowCustomer);
        definitions.Add(CustomerDisplayTheme);
        definitions.Add(CustomerDisplayScale);
        definitions.Add(CustomerDisplayShowLogo);
        definitions.Add(CustomerDisplayLogoImage);
        definitions.Add(CustomerDisplayLogoSize);
        definitions.Add(CustomerDisplayShowShopName);
        definitions.Add(CustomerDisplayShopName);
        definitions.Add(CustomerDisplayShopNameSize);
        definitions.Add(CustomerDisplayShopNameUrdu);
        definitions.Add(CustomerDisplayShopNameUrduSize);
        definitions.Add(CustomerDisplayShopNameUrduOnly);
        definitions.Add(CustomerDisplayIdleSize);
        definitions.Add(CustomerDisplayIdleMessageUrdu);
        definitions.Add(CustomerDisplayIdleUrduSize);
        // Staff pay and commission rows are registered after the hardware rows.
        definitions.Add(StaffPayWeeklyHoliday);
        definitions.Add(StaffPayMonthSplit);
        definitions.Add(StaffPayStandardDayMinutes);
        definitions.Add(StaffPayHalfDayMinutes);
        definitions.Add(StaffPayHolidayWork);
        definitions.Add(SalespersonCommission);
        definitions.Add(CommissionDefaultRate);
        definitions.Add(CommissionHoldDays);
        definitions.Add(CommissionDefaultBasis);
        definitions.Add(CommissionDefaultFlat);
        definitions.Add(CommissionDeductRateOnReturn);
        definitions.Add(CommissionDeductFlatOnReturn);
        // The four kitchen rows, matching KitchenTicketSettingIds in content and order.
        definitions.Add(KitchenTicketPrinter);
        definitions.Add(KitchenTicketQuantitySize);
        definitions.Add(KitchenTicketShowsRoundTimeServer);
        definitions.Add(KitchenTicketShowsOrderNumber);
        definitions.Add(InvoiceDesign);
        definitions.Add(InvoiceShowLogo);
        // The last row registered; anything added after the copy below would not reach All or
        // Find.
        definitions.Add(InvoiceSaveFolder);

        // Copies the list into an array, so Definitions no longer depends on the local list.
        Definitions = [.. definitions];
        // Built from the finished array, so every registered id is findable once the static
        // constructor returns.
        ById = Definitions.ToFrozenDictionary(definition => definition.Id, StringComparer.Ordinal);
    }
}
