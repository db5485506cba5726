using System.Collections.Frozen;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax;

/// <summary>
/// The shipped Pakistani sales-tax catalogue — every component and every group Brarivan ships,
/// in one auditable place.
///
/// Every rate below traces to a primary legal provision (the Sales Tax Act 1990 and its
/// schedules, and the provincial/ICT services laws), recorded on each definition as its
/// legal reference. The components also carry the governance fields (`ReportingCode`,
/// `LegalReference`, `VerifiedAtUtc`), so consumers read the same definitions the engine uses
/// rather than a parallel table.
///
/// One component per unique rate — a group is a composition of components, never a bare
/// percentage.
///
/// These are definitions, not settings: a company adopts them into its Taxes list and can
/// edit its copy. Shipping a new rate is a new component with a new GUID identity and a new
/// group revision — never an in-place edit to a component a past document references.
/// </summary>
public static class ShippedTaxGroups
{
    /// <summary>The zero-tax group's display code.</summary>
    public const string NotTaxedCode = "PK-NONE";

    /// <summary>The in-force date of the shipped components (1 July 2025).</summary>
    private const long InForceFromUtc = 1_751_328_000L; // 2025-07-01T00:00:00Z

    /// <summary>The verification date recorded on the shipped catalogue (2026-09-20).</summary>
    private const long VerifiedUtc = 1_787_529_600L; // 2026-09-20T00:00:00Z

    /// <summary>Every shipped component, in catalogue order.</summary>
    public static IReadOnlyList<TaxComponent> Components { get; } =
    [
        // Federal sales tax — Sales Tax Act 1990.
        Percent(
            "PK-FED-ST-18", "Sales tax — standard rate", "سیلز ٹیکس — معیاری شرح", 18m,
            TaxAuthorityKind.Federal, "FBR", "ST-STD",
            "Sales Tax Act 1990, s.3(1)", "0192d1a0-0000-7000-8000-000000000101"),
        Percent(
            "PK-FED-ST-12", "Sales tax — reduced rate 12%", "سیلز ٹیکس — رعایتی شرح ۱۲٪", 12m,
            TaxAuthorityKind.Federal, "FBR", "ST-RED",
            "Sales Tax Act 1990, Eighth Schedule", "0192d1a0-0000-7000-8000-000000000102"),
        Percent(
            "PK-FED-ST-10", "Sales tax — reduced rate 10%", "سیلز ٹیکس — رعایتی شرح ۱۰٪", 10m,
            TaxAuthorityKind.Federal, "FBR", "ST-RED",
            "Sales Tax Act 1990, Eighth Schedule", "0192d1a0-0000-7000-8000-000000000103"),
        Percent(
            "PK-FED-ST-05", "Sales tax — reduced rate 5%", "سیلز ٹیکس — رعایتی شرح ۵٪", 5m,
            TaxAuthorityKind.Federal, "FBR", "ST-RED",
            "Sales Tax Act 1990, Eighth Schedule", "0192d1a0-0000-7000-8000-000000000104"),
        Percent(
            "PK-FED-ST-01", "Sales tax — reduced rate 1%", "سیلز ٹیکس — رعایتی شرح ۱٪", 1m,
            TaxAuthorityKind.Federal, "FBR", "ST-RED",
            "Sales Tax Act 1990, Eighth Schedule", "0192d1a0-0000-7000-8000-000000000105"),
        Percent(
            "PK-FED-FT-04", "Further tax — supply to an unregistered buyer",
            "مزید ٹیکس — غیر رجسٹرڈ خریدار", 4m,
            TaxAuthorityKind.Federal, "FBR", "ST-FURTHER",
            "Sales Tax Act 1990, s.3(1A)", "0192d1a0-0000-7000-8000-000000000106"),
        // Provincial services taxes — separate laws, same levy-engine interface.
        Percent(
            "PK-PRA-SVC-16", "Punjab sales tax on services — standard rate", "پنجاب سیلز ٹیکس برائے خدمات — معیاری شرح", 16m,
            TaxAuthorityKind.Provincial, "PRA", "PST-STD",
            "Punjab Sales Tax on Services Act 2012, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000111"),
        Percent(
            "PK-PRA-SVC-05", "Punjab services — reduced rate (notified services)",
            "پنجاب خدمات — رعایتی شرح", 5m,
            TaxAuthorityKind.Provincial, "PRA", "PST-RED",
            "Punjab Sales Tax on Services Act 2012, Second Schedule (notified services, incl. IT/ITES)",
            "0192d1a0-0000-7000-8000-000000000112"),
        Percent(
            "PK-PRA-TEL-195", "Punjab services — telecommunication",
            "پنجاب خدمات — ٹیلی کمیونیکیشن", 19.5m,
            TaxAuthorityKind.Provincial, "PRA", "PST-TEL",
            "Punjab Sales Tax on Services Act 2012, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000113"),
        Percent(
            "PK-SRB-SVC-15", "Sindh sales tax on services — standard rate", "سندھ سیلز ٹیکس برائے خدمات — معیاری شرح", 15m,
            TaxAuthorityKind.Provincial, "SRB", "SST-STD",
            "Sindh Sales Tax on Services Act 2011, s.8",
            "0192d1a0-0000-7000-8000-000000000121"),
        Percent(
            "PK-SRB-SVC-08", "Sindh services — reduced rate 8%", "سندھ خدمات — رعایتی شرح ۸٪", 8m,
            TaxAuthorityKind.Provincial, "SRB", "SST-RED",
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000122"),
        Percent(
            "PK-SRB-SVC-03", "Sindh services — reduced rate 3%", "سندھ خدمات — رعایتی شرح ۳٪", 3m,
            TaxAuthorityKind.Provincial, "SRB", "SST-RED",
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000123"),
        Percent(
            "PK-SRB-TEL-195", "Sindh services — telecommunication",
            "سندھ خدمات — ٹیلی کمیونیکیشن", 19.5m,
            TaxAuthorityKind.Provincial, "SRB", "SST-TEL",
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000124"),
        Percent(
            "PK-KPRA-SVC-15", "Khyber Pakhtunkhwa sales tax on services — standard rate",
            "خیبر پختونخوا سیلز ٹیکس برائے خدمات — معیاری شرح", 15m,
            TaxAuthorityKind.Provincial, "KPRA", "KPST-STD",
            "Khyber Pakhtunkhwa Finance Act 2013, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000131"),
        Percent(
            "PK-BRA-SVC-15", "Balochistan sales tax on services — standard rate",
            "بلوچستان سیلز ٹیکس برائے خدمات — معیاری شرح", 15m,
            TaxAuthorityKind.Provincial, "BRA", "BST-STD",
            "Balochistan Sales Tax on Services Act 2015, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000141"),
        Percent(
            "PK-ICT-SVC-15", "Islamabad Capital Territory — services standard rate",
            "اسلام آباد — خدمات معیاری شرح", 15m,
            TaxAuthorityKind.Federal, "ICT", "ICT-STD",
            "Islamabad Capital Territory (Tax on Services) Ordinance 2001",
            "0192d1a0-0000-7000-8000-000000000151"),
        Percent(
            "PK-ICT-SVC-05", "Islamabad Capital Territory — services reduced rate",
            "اسلام آباد — خدمات رعایتی شرح", 5m,
            TaxAuthorityKind.Federal, "ICT", "ICT-RED",
            "Islamabad Capital Territory (Tax on Services) Ordinance 2001",
            "0192d1a0-0000-7000-8000-000000000152"),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this map must stay declared after Components
    /// and before All. Group indexes into it while All is being built; moving it below All would
    /// leave it null at that point and fail the whole type initializer. ToFrozenDictionary throws
    /// on a duplicate key, so two components sharing a Code stop the class from loading at all
    /// rather than letting one silently shadow the other. The ordinal comparer makes lookups
    /// case-sensitive: "pk-fed-st-18" does not find "PK-FED-ST-18".
    /// </summary>
    private static readonly FrozenDictionary<string, TaxComponent> ComponentsByCode =
        FrozenDictionary.ToFrozenDictionary(Components, c => c.Code, StringComparer.Ordinal);

    /// <summary>Every shipped group, in catalogue order.</summary>
    public static IReadOnlyList<TaxGroup> All { get; } =
    [
        // Zero-tax treatments — no sales tax; no components.
        Group("PK-NONE", "No sales tax", "کوئی سیلز ٹیکس نہیں", TaxTreatment.NotTaxed,
            [],
            "Sales Tax Act 1990, s.3 — a person not registered charges no sales tax",
            "0192d1a0-0000-7000-8000-000000000201"),
        Group("PK-FED-ZERO", "Zero-rated supply", "زیرو ریٹڈ سپلائی", TaxTreatment.ZeroRated,
            [],
            "Sales Tax Act 1990, Fifth Schedule",
            "0192d1a0-0000-7000-8000-000000000202"),
        Group("PK-FED-EXEMPT", "Exempt supply", "مستثنیٰ سپلائی", TaxTreatment.Exempt,
            [],
            "Sales Tax Act 1990, Sixth Schedule",
            "0192d1a0-0000-7000-8000-000000000203"),
        Group("PK-OUT-OF-SCOPE", "Out of scope", "دائرہ کار سے باہر", TaxTreatment.OutOfScope,
            [],
            "Sales Tax Act 1990 — supply outside the scope of the levy",
            "0192d1a0-0000-7000-8000-000000000204"),

        // The federal computed base — FBR sales-tax groups.
        Group("PK-FED-STD", "Sales tax 18% (standard)", "سیلز ٹیکس ۱۸٪", TaxTreatment.Standard,
            ["PK-FED-ST-18"],
            "Sales Tax Act 1990, s.3(1)",
            "0192d1a0-0000-7000-8000-000000000211"),
        Group("PK-FED-STD-FT", "Sales tax 18% + further tax 4%", "سیلز ٹیکس ۱۸٪ + مزید ٹیکس ۴٪", TaxTreatment.Standard,
            ["PK-FED-ST-18", "PK-FED-FT-04"],
            "Sales Tax Act 1990, s.3(1) and s.3(1A)",
            "0192d1a0-0000-7000-8000-000000000212"),
        Group("PK-FED-RED-12", "Sales tax 12% (reduced)", "سیلز ٹیکس ۱۲٪", TaxTreatment.Standard,
            ["PK-FED-ST-12"],
            "Sales Tax Act 1990, Eighth Schedule",
            "0192d1a0-0000-7000-8000-000000000213"),
        Group("PK-FED-RED-10", "Sales tax 10% (reduced)", "سیلز ٹیکس ۱۰٪", TaxTreatment.Standard,
            ["PK-FED-ST-10"],
            "Sales Tax Act 1990, Eighth Schedule",
            "0192d1a0-0000-7000-8000-000000000214"),
        Group("PK-FED-RED-05", "Sales tax 5% (reduced)", "سیلز ٹیکس ۵٪", TaxTreatment.Standard,
            ["PK-FED-ST-05"],
            "Sales Tax Act 1990, Eighth Schedule",
            "0192d1a0-0000-7000-8000-000000000215"),
        Group("PK-FED-RED-01", "Sales tax 1% (reduced)", "سیلز ٹیکس ۱٪", TaxTreatment.Standard,
            ["PK-FED-ST-01"],
            "Sales Tax Act 1990, Eighth Schedule",
            "0192d1a0-0000-7000-8000-000000000216"),

        // Provincial computed bases — separate authorities, separate portals.
        Group("PK-PRA-STD", "Punjab services 16%", "پنجاب خدمات ۱۶٪", TaxTreatment.Standard,
            ["PK-PRA-SVC-16"],
            "Punjab Sales Tax on Services Act 2012",
            "0192d1a0-0000-7000-8000-000000000221"),
        Group("PK-PRA-RED", "Punjab services 5% (reduced)", "پنجاب خدمات ۵٪", TaxTreatment.Standard,
            ["PK-PRA-SVC-05"],
            "Punjab Sales Tax on Services Act 2012, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000222"),
        Group("PK-PRA-TEL", "Punjab telecommunication 19.5%", "پنجاب ٹیلی کمیونیکیشن ۱۹.۵٪", TaxTreatment.Standard,
            ["PK-PRA-TEL-195"],
            "Punjab Sales Tax on Services Act 2012, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000223"),
        Group("PK-SRB-STD", "Sindh services 15%", "سندھ خدمات ۱۵٪", TaxTreatment.Standard,
            ["PK-SRB-SVC-15"],
            "Sindh Sales Tax on Services Act 2011",
            "0192d1a0-0000-7000-8000-000000000231"),
        Group("PK-SRB-RED-08", "Sindh services 8% (reduced)", "سندھ خدمات ۸٪", TaxTreatment.Standard,
            ["PK-SRB-SVC-08"],
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000232"),
        Group("PK-SRB-RED-03", "Sindh services 3% (reduced)", "سندھ خدمات ۳٪", TaxTreatment.Standard,
            ["PK-SRB-SVC-03"],
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000233"),
        Group("PK-SRB-TEL", "Sindh telecommunication 19.5%", "سندھ ٹیلی کمیونیکیشن ۱۹.۵٪", TaxTreatment.Standard,
            ["PK-SRB-TEL-195"],
            "Sindh Sales Tax on Services Act 2011, Second Schedule",
            "0192d1a0-0000-7000-8000-000000000234"),
        Group("PK-KPRA-STD", "Khyber Pakhtunkhwa services 15%", "خیبر پختونخوا خدمات ۱۵٪", TaxTreatment.Standard,
            ["PK-KPRA-SVC-15"],
            "Khyber Pakhtunkhwa Finance Act 2013",
            "0192d1a0-0000-7000-8000-000000000241"),
        Group("PK-BRA-STD", "Balochistan services 15%", "بلوچستان خدمات ۱۵٪", TaxTreatment.Standard,
            ["PK-BRA-SVC-15"],
            "Balochistan Sales Tax on Services Act 2015",
            "0192d1a0-0000-7000-8000-000000000251"),
        Group("PK-ICT-STD", "Islamabad services 15%", "اسلام آباد خدمات ۱۵٪", TaxTreatment.Standard,
            ["PK-ICT-SVC-15"],
            "Islamabad Capital Territory (Tax on Services) Ordinance 2001",
            "0192d1a0-0000-7000-8000-000000000261"),
        Group("PK-ICT-RED", "Islamabad services 5% (reduced)", "اسلام آباد خدمات ۵٪", TaxTreatment.Standard,
            ["PK-ICT-SVC-05"],
            "Islamabad Capital Territory (Tax on Services) Ordinance 2001",
            "0192d1a0-0000-7000-8000-000000000262"),
    ];

    /// <summary>
    /// Built after All for the same ordering reason, and with the same rule: a repeated group Code
    /// throws while the type loads, and lookups are exact and case-sensitive. Every code in All
    /// must therefore be unique, including the zero-tax groups such as PK-NONE, which NotTaxedCode
    /// names.
    /// </summary>
    private static readonly FrozenDictionary<string, TaxGroup> GroupsByCode =
        FrozenDictionary.ToFrozenDictionary(All, g => g.Code, StringComparer.Ordinal);

    /// <summary>Look up a shipped component by display code, or null.</summary>
    public static TaxComponent? Component(string code) =>
        code is not null && ComponentsByCode.TryGetValue(code, out var component) ? component : null;

    /// <summary>Look up a shipped group by display code, or null.</summary>
    public static TaxGroup? FindGroup(string code) =>
        code is not null && GroupsByCode.TryGetValue(code, out var group) ? group : null;

    /// <summary>
    /// Every shipped component is a percentage on the net value with banker's rounding, takes
    /// effect from InForceFromUtc and is stamped with VerifiedUtc. A component that needs a
    /// different base, rounding mode or condition cannot come through this helper. Guid.Parse
    /// throws on a malformed uid, and because this runs inside the static initializer, that failure
    /// breaks every member of the class, not just the one entry. The uid is the component's fixed
    /// identity, so a new rate gets a new uid instead of reusing an old one. Rates are written as
    /// percentages, for example 19.5m for the telecommunication components, not as fractions.
    /// </summary>
    private static TaxComponent Percent(
        string code, string name, string nameUrdu, decimal percent,
        TaxAuthorityKind authority, string authorityCode, string reportingCode,
        string legalReference, string uid) =>
        new(
            Guid.Parse(uid), code, name, nameUrdu,
            TaxRateType.Percentage, TaxRate.FromPercent(percent), null,
            TaxCalculationBase.NetValue, RoundingMode.Bankers,
            EffectiveFromUtc: InForceFromUtc, EffectiveToUtc: null,
            Authority: authority, AuthorityCode: authorityCode, ReportingCode: reportingCode,
            IsActive: true, LegalReference: legalReference, SourceVerifiedUtc: VerifiedUtc,
            Origin: TaxDefinitionOrigin.Shipped, Condition: TaxComponentCondition.Always);

    /// <summary>
    /// Each component code is resolved with the indexer, not TryGetValue, so a group that names a
    /// code missing from Components throws KeyNotFoundException during type initialization instead
    /// of shipping a group with a gap. Components stay in the order they are listed, which for
    /// PK-FED-STD-FT means the 18% sales tax comes before the 4% further tax. An empty array gives
    /// a group with no components, which is how the not-taxed, zero-rated, exempt and out-of-scope
    /// groups are expressed. Every shipped group is active and not archived, and uid follows the
    /// same parsing and identity rules as in Percent.
    /// </summary>
    private static TaxGroup Group(
        string code, string name, string nameUrdu, TaxTreatment treatment,
        string[] componentCodes, string legalReference, string uid) =>
        new(
            Guid.Parse(uid), code, name, nameUrdu, treatment,
            [.. componentCodes.Select(componentCode => ComponentsByCode[componentCode])],
            IsActive: true, IsArchived: false,
            LegalReference: legalReference, SourceVerifiedUtc: VerifiedUtc,
            Origin: TaxDefinitionOrigin.Shipped);
}
