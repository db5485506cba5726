using System.Globalization;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the host renders as filters, in the order the definition makes sense — for the definition
/// and the filters chosen on the report's other tabs.
/// </summary>
/// <remarks>
/// <para>
/// Only dimensions the definition <strong>narrows</strong> get a control. A choice dimension whose
/// list is empty, or shorter than its minimum, gets no control.
/// </para>
/// <para>
/// <b>Authorisation</b> narrows too: a caller without
/// <see cref="Permissions.ReportViewStaffPerformance"/> gets no cashier filter.
/// </para>
/// </remarks>
[EditionFeature(Feature.Reports)]
public sealed class ReportHostFilters
{
    private static readonly ReportDimensions[] Order =
    [
        ReportDimensions.Register,
        ReportDimensions.Location,
        ReportDimensions.Cashier,
        ReportDimensions.Customer,
        ReportDimensions.CustomerGroup,
        ReportDimensions.Supplier,
        ReportDimensions.Product,
        ReportDimensions.Category,
        ReportDimensions.Brand,
        ReportDimensions.Tag,
        ReportDimensions.PaymentMethod,
        ReportDimensions.SaleType,
    ];

    private readonly ILocaliser localiser;
    private readonly List<Entry> entries = [];
    private ReportFilterSpec? subjectSpec;

    private ReportHostFilters(ILocaliser localiser) => this.localiser = localiser;

    /// <summary>The filters for a definition, in the order the definition makes sense.</summary>
    public ReportHostFilters(ReportDefinition definition, ReportTabOptions options,
        IReportFilterSources sources, IPermissionSet permissions, ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(localiser);

        this.localiser = localiser;

        // BarFirst dimensions come first and Distinct drops their second appearance from the fixed
        // order, so a dimension named in both keeps its BarFirst position. Any dimension outside
        // both lists gets no control.
        foreach (var dimension in (options.BarFirst ?? []).Concat(Order).Distinct())
        {
            // None never gets a bar control: it marks the subject entry.
            if (!definition.Narrows(dimension) || dimension is ReportDimensions.None)
                continue;

            var entry = Build(dimension, sources, permissions);
            if (entry is not null)
                entries.Add(entry);
        }

        // The subject is this tab's discriminating dimension — the whole report rests on it, so it
        // sits FIRST: a single choice presented as a Picker, or a search box.
        if (options.Subject is { } subject)
        {
            subjectSpec = Subject(subject, sources);
            // The subject is inserted after the loop so it stays at index 0 whatever the bar order
            // is. Its dimension is None, which keeps it out of ActiveCount, LastActive and
            // ResetAll.
            entries.Insert(0, new Entry(ReportDimensions.None, "subject", Symbol.Document, subjectSpec));
        }
    }

    /// <summary>The filters with nothing loaded — the unavailable model's shape.</summary>
    public static ReportHostFilters Unloaded(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return new ReportHostFilters(localiser);
    }

    /// <summary>
    /// Restores the filters chosen before (a search box by its control, a choice by value).
    /// </summary>
    public void CarryFrom(ReportHostFilters previous)
    {
        ArgumentNullException.ThrowIfNull(previous);

        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Entries are matched on dimension and key together, so the subject (None, "subject")
            // only ever pairs with the previous subject. Entries with no match in the previous
            // model keep their fresh state.
            var before = previous.entries.FirstOrDefault(item =>
                item.Dimension == entry.Dimension && string.Equals(item.Spec.Key, entry.Spec.Key, StringComparison.Ordinal));
            if (before is null) continue;

            if (entry.Spec.Kind == ReportFilterKind.Search)
            {
                // A search box carries the previous control itself, its chosen option included.
                if (ReferenceEquals(entry.Spec, subjectSpec)) subjectSpec = before.Spec;
                entries[index] = entry with { Spec = before.Spec };
                continue;
            }

            // A choice control is rebuilt from the new sources, so only its value carries over,
            // not the control with its old options.
            entry.Spec.Restore(before.Spec.Read());
        }
    }

    /// <summary>Whether a host rendering of this model has a subject control at all.</summary>
    public bool NeedsSubject => subjectSpec is not null;

    /// <summary>The chosen subject's persisted value, if any.</summary>
    public string? SubjectValue => subjectSpec?.Read().Values is { Count: > 0 } values ? values[0] : null;

    /// <summary>
    /// Chooses the subject from one of the caller's other tabs. <paramref name="value"/> is the
    /// dimension's wire form.
    /// </summary>
    public void ChooseSubject(string value, string name)
    {
        // A blank value is ignored, and so is a call on a model without a subject.
        if (subjectSpec is null || string.IsNullOrWhiteSpace(value)) return;

        if (subjectSpec.Kind == ReportFilterKind.Search)
        {
            // A search subject has no options list to restore against, so the option is chosen
            // directly. The wire value stands in as its name when no name is given.
            subjectSpec.Choose(new ReportFilterOption(value, string.IsNullOrEmpty(name) ? value : name));
            return;
        }

        subjectSpec.Restore(new ReportFilterValue(subjectSpec.Key, [value], null, null, null));
    }

    /// <summary>The filters in host order.</summary>
    public IReadOnlyList<ReportFilterSpec> Specs => [.. entries.Select(entry => entry.Spec)];

    /// <summary>The dimensions in host order — parallel to <see cref="Specs"/>.</summary>
    public IReadOnlyList<ReportDimensions> Dimensions => [.. entries.Select(entry => entry.Dimension)];

    /// <summary>How many of them are narrowing something.</summary>
    public int ActiveCount => entries.Count(entry => entry.Dimension != ReportDimensions.None && entry.Spec.IsActive);

    /// <summary>
    /// The sectioned presentation — Subject, Where, Who and What, then How, in that order.
    /// </summary>
    public IReadOnlyList<ReportFilterGroup> Groups() =>
    [
        Group("subject", ReportsHostStringKeys.GroupSubject),
        Group("where", ReportsHostStringKeys.GroupWhere),
        Group("who", ReportsHostStringKeys.GroupWho),
        Group("what", ReportsHostStringKeys.GroupWhat),
        Group("how", ReportsHostStringKeys.GroupHow),
    ];

    /// <summary>Every control as a trigger button, in host order.</summary>
    public IReadOnlyList<ReportFilterButton> Buttons()
    {
        List<ReportFilterButton> buttons = [];
        // The subject's button is included here; the entries list keeps it first.
        buttons.AddRange(entries.Select(entry =>
            new ReportFilterButton(entry.Spec.Key, entry.Spec.Label, entry.Spec.ChosenText, entry.Glyph)));
        return buttons;
    }

    /// <summary>One chip per active filter, in host order, ready to render.</summary>
    public IReadOnlyList<ReportFilterChip> Chips()
    {
        List<ReportFilterChip> chips = [];
        // The subject's chip is included when it is active, unlike ActiveCount and LastActive.
        chips.AddRange(entries.Where(entry => entry.Spec.IsActive).Select(entry =>
            new ReportFilterChip(entry.Spec.Key,
                localiser.Text(ReportsHostStringKeys.Chip, Args(("filter", entry.Spec.Label), ("value", entry.Spec.ChosenText ?? string.Empty))),
                true)));
        return chips;
    }

    /// <summary>The last active filter's key and heading — what the host's back-step removes.</summary>
    public (string Key, string Label)? LastActive() =>
        entries.LastOrDefault(entry => entry.Dimension != ReportDimensions.None && entry.Spec.IsActive) is { } last
            ? (last.Spec.Key, last.Spec.Label)
            : null;

    /// <summary>Resets one filter by key; true if found.</summary>
    public bool Reset(string key)
    {
        // Matches on key alone, so the subject can be reset here by "subject", which ResetAll
        // skips.
        var entry = entries.FirstOrDefault(item => string.Equals(item.Spec.Key, key, StringComparison.Ordinal));
        entry?.Spec.Reset();
        return entry is not null;
    }

    /// <summary>Resets every filter.</summary>
    public void ResetAll()
    {
        // Skips the subject so the report keeps its required choice.
        foreach (var entry in entries.Where(entry => entry.Dimension != ReportDimensions.None))
            entry.Spec.Reset();
    }

    /// <summary>Pre-fills the filters a caller handed across surfaces.</summary>
    public void Prefill(ReportsFilterPrefill prefill, IReportFilterSources sources)
    {
        ArgumentNullException.ThrowIfNull(prefill);
        ArgumentNullException.ThrowIfNull(sources);

        // Each identity reaches a control only if its dimension made it into the bar. A Cashier
        // prefill does nothing for a caller without the staff permission, since that entry was
        // never built.
        Set(ReportDimensions.Customer, prefill.CustomerUid, sources);
        Set(ReportDimensions.Supplier, prefill.SupplierUid, sources);
        Set(ReportDimensions.Product, prefill.ProductUid, sources);
        Set(ReportDimensions.Category, prefill.CategoryUid, sources);
        Set(ReportDimensions.Brand, prefill.BrandUid, sources);
        Set(ReportDimensions.Cashier, prefill.EmployeeUid, sources);
    }

    /// <summary>The chosen filters as the report's filter over <paramref name="range"/>, named by its preset.</summary>
    public ReportFilter ToFilter(ReportRange range, ReportPreset? preset) =>
        new(range, preset, null, Uid(ReportDimensions.Location), Uid(ReportDimensions.Register), Uid(ReportDimensions.Cashier),
            Uid(ReportDimensions.Customer), Uid(ReportDimensions.Product), Uid(ReportDimensions.Category))
        {
            CustomerGroupUid = Uid(ReportDimensions.CustomerGroup),
            SupplierUid = Uid(ReportDimensions.Supplier),
            BrandUid = Uid(ReportDimensions.Brand),
            PaymentMethodUid = Uid(ReportDimensions.PaymentMethod),
            TagUid = Uid(ReportDimensions.Tag),
            SaleType = Value(ReportDimensions.SaleType) is { } type
                && int.TryParse(type, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind)
                    ? (SaleTypeFilter)kind : null,
        };

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    private void Set(ReportDimensions dimension, Guid? uid, IReportFilterSources sources)
    {
        if (uid is not { } value) return;
        // The bar holds at most one entry per dimension, because of Distinct, and the subject's
        // dimension is None, so this lookup never lands on the subject.
        var entry = entries.FirstOrDefault(entry => entry.Dimension == dimension);
        if (entry is null) return;

        // Format "D" gives the hyphenated 36-character form, for example
        // 00000000-0000-0000-0000-000000000000, used as the wire value.
        var wire = value.ToString("D", CultureInfo.InvariantCulture);
        if (entry.Spec.Kind == ReportFilterKind.Search)
        {
            var name = sources.NameOf(dimension, value);
            // A search control is only filled when the name resolves. An identity out of scope
            // leaves the filter untouched rather than showing a bare identity.
            if (name is { Length: > 0 }) entry.Spec.Choose(new ReportFilterOption(wire, name));
        }
        else
        {
            entry.Spec.Restore(new ReportFilterValue(entry.Spec.Key, [wire], null, null, null));
        }
    }

    private string? Value(ReportDimensions dimension) =>
        entries.FirstOrDefault(entry => entry.Dimension == dimension)?.Spec.Read().Values is { Count: > 0 } values ? values[0] : null;

    /// <summary>The chosen node, if the dimension's value is an identity.</summary>
    private Guid? Uid(ReportDimensions dimension) =>
        Value(dimension) is { } value && Guid.TryParse(value, out var uid) ? uid : null;

    /// <summary>
    /// Keeps each group's entries in host order. The subject entry carries "subject" as its group,
    /// so it lands in the Subject section.
    /// </summary>
    private ReportFilterGroup Group(string key, ResourceKey heading) =>
        new(key, localiser.Text(heading),
            [.. entries.Where(entry => entry.Group == key).Select(entry => entry.Spec)]);

    private Entry? Build(ReportDimensions dimension, IReportFilterSources sources, IPermissionSet permissions)
    {
        switch (dimension)
        {
            case ReportDimensions.Register:
                return Choice(dimension, "register", ReportsHostStringKeys.FilterRegister,
                    ReportsHostStringKeys.AnyRegister, "where", Symbol.Cart, sources, minimum: 2);
            case ReportDimensions.Location:
                return Choice(dimension, "location", ReportsHostStringKeys.FilterLocation,
                    ReportsHostStringKeys.AnyLocation, "where", Symbol.Globe, sources, minimum: 2);
            case ReportDimensions.Cashier:
                // Without the staff-performance permission the cashier filter is withheld
                // entirely, not just left empty.
                if (!permissions.Has(Permissions.ReportViewStaffPerformance)) return null;
                return Choice(dimension, "cashier", ReportsHostStringKeys.FilterCashier,
                    ReportsHostStringKeys.AnyCashier, "who", Symbol.Person, sources, minimum: 1);
            case ReportDimensions.Customer:
                return Finder(dimension, "customer", ReportsHostStringKeys.FilterCustomer,
                    ReportsHostStringKeys.AnyCustomer, "who", Symbol.PeopleCommunity, sources);
            case ReportDimensions.CustomerGroup:
                return Choice(dimension, "customer_group", ReportsHostStringKeys.FilterCustomerGroup,
                    ReportsHostStringKeys.AnyCustomerGroup, "who", Symbol.PeopleCommunity, sources, minimum: 1);
            case ReportDimensions.Supplier:
                return Finder(dimension, "supplier", ReportsHostStringKeys.FilterSupplier,
                    ReportsHostStringKeys.AnySupplier, "who", Symbol.Building, sources);
            case ReportDimensions.Product:
                return Finder(dimension, "product", ReportsHostStringKeys.FilterProduct,
                    ReportsHostStringKeys.AnyProduct, "what", Symbol.Box, sources);
            case ReportDimensions.Category:
                return Choice(dimension, "category", ReportsHostStringKeys.FilterCategory,
                    ReportsHostStringKeys.AnyCategory, "what", Symbol.Tag, sources, minimum: 1);
            case ReportDimensions.Brand:
                return Choice(dimension, "brand", ReportsHostStringKeys.FilterBrand,
                    ReportsHostStringKeys.AnyBrand, "what", Symbol.Ribbon, sources, minimum: 1);
            case ReportDimensions.Tag:
                return Choice(dimension, "tag", ReportsHostStringKeys.FilterTag,
                    ReportsHostStringKeys.AnyTag, "what", Symbol.Ribbon, sources, minimum: 1);
            case ReportDimensions.PaymentMethod:
                return Choice(dimension, "payment_method", ReportsHostStringKeys.FilterPaymentMethod,
                    ReportsHostStringKeys.AnyPaymentMethod, "how", Symbol.Money, sources, minimum: 1);
            case ReportDimensions.SaleType:
                // The three sale types are fixed, so their options are built here.
                ReportFilterOption[] types =
                [
                    new(1.ToString(CultureInfo.InvariantCulture), localiser.Text(ReportsHostStringKeys.SaleTypeRetail)),
                    new(2.ToString(CultureInfo.InvariantCulture), localiser.Text(ReportsHostStringKeys.SaleTypeWholesale)),
                    new(3.ToString(CultureInfo.InvariantCulture), localiser.Text(ReportsHostStringKeys.SaleTypeCredit)),
                ];
                return new Entry(dimension, "how", Symbol.ShoppingBag,
                    new ReportFilterSpec("sale_type", localiser.Text(ReportsHostStringKeys.FilterSaleType),
                        ReportFilterKind.SingleChoice, types, localiser.Text(ReportsHostStringKeys.AnySaleType))
                    { AsChips = true });
            default:
                return null;
        }
    }

    private ReportFilterSpec Subject(ReportSubject subject, IReportFilterSources sources)
    {
        var label = localiser.Text(subject.Label);
        var prompt = localiser.Text(subject.Prompt);

        // The search: the definition's own, or the caller's generic one for the dimensions it has one of.
        var search = subject.Search
            ?? (subject.Dimension is ReportDimensions.Customer or ReportDimensions.Product or ReportDimensions.Supplier
                ? (term, token) => sources.SearchAsync(subject.Dimension, term, token)
                : null);

        // A closed set the host presents as a Picker.
        if (search is null && subject.Choices is not null)
            return new ReportFilterSpec("subject", label, ReportFilterKind.SingleChoice, subject.Choices(), prompt)
            {
                IsRequired = true,
            };

        // This is reached with a null search when the subject has neither a search nor choices.
        // The result is a required search control that has nothing to search with.
        return new ReportFilterSpec("subject", label, ReportFilterKind.Search, null, prompt)
        {
            IsRequired = true,
            Search = search,
            // The shared product picker only where the definition brings no search of its own.
            ProductPicking = subject.Dimension == ReportDimensions.Product && subject.Search is null
                ? sources.ProductPicking : null,
            NoMatchesText = localiser.Text(ReportsHostStringKeys.NoMatches),
            ClearText = localiser.Text(ReportsHostStringKeys.ClearChoice, Args(("filter", label))),
        };
    }

    /// <summary>A choice filter — null below its minimum of distinct options.</summary>
    private Entry? Choice(ReportDimensions dimension, string key, ResourceKey label, ResourceKey any,
        string group, Symbol glyph, IReportFilterSources sources, int minimum)
    {
        var options = sources.Choices(dimension);
        // The Count == 0 check also drops an empty list when the minimum is 0 or less, so a choice
        // control never has zero options.
        return options.Count < minimum || options.Count == 0
            ? null
            : new Entry(dimension, group, glyph,
                new ReportFilterSpec(key, localiser.Text(label), ReportFilterKind.SingleChoice, options, localiser.Text(any)));
    }

    private Entry Finder(ReportDimensions dimension, string key, ResourceKey label, ResourceKey any,
        string group, Symbol glyph, IReportFilterSources sources) =>
        new(dimension, group, glyph, new ReportFilterSpec(key, localiser.Text(label), ReportFilterKind.Search, null, localiser.Text(any))
        {
            Search = (term, token) => sources.SearchAsync(dimension, term, token),
            ProductPicking = dimension == ReportDimensions.Product ? sources.ProductPicking : null,
            NoMatchesText = localiser.Text(ReportsHostStringKeys.NoMatches),
            ClearText = localiser.Text(ReportsHostStringKeys.ClearChoice, Args(("filter", localiser.Text(label)))),
        });

    /// <summary>
    /// Group is one of "where", "who", "what", "how", or "subject" for the subject entry. Groups()
    /// shows an entry only when its group matches one of those keys.
    /// </summary>
    private sealed record Entry(ReportDimensions Dimension, string Group, Symbol Glyph, ReportFilterSpec Spec);
}

/// <summary>
/// Where <see cref="ReportHostFilters"/> gets the options and searches for its dimensions.
/// </summary>
[EditionFeature(Feature.Reports)]
public interface IReportFilterSources
{
    /// <summary>The closed dimension's options; empty if the module is absent.</summary>
    IReadOnlyList<ReportFilterOption> Choices(ReportDimensions dimension);

    /// <summary>The dimension's own reads, narrowed by the term.</summary>
    Task<IReadOnlyList<ReportFilterOption>> SearchAsync(
        ReportDimensions dimension, string term, CancellationToken cancellationToken);

    /// <summary>
    /// A node's name by identity (a prefilled filter) — null when it is not in scope.
    /// </summary>
    string? NameOf(ReportDimensions dimension, Guid uid);

    /// <summary>The shared product picker; null by default.</summary>
    IProductPicking? ProductPicking => null;
}
