/*
 * Holds the fixed set of resource keys for the price lists editor screen as static readonly
 * fields. Each field is built once by ResourceKey.For from a dotted string that starts with
 * "pricelists.". Callers read a field such as PriceListsStringKeys.Lead instead of writing the
 * string, so the string inside For is the key value and the field name is only the C# handle to
 * it. Keys are grouped by the segment after the prefix: column, retail, pricing, footer, note,
 * filter, where, refusal, panel, tax, bar, leave and how. The class carries the PriceLists edition
 * feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation
{
    /// <summary>
    ///   The settings › price lists › editor screen's own keys.
    /// </summary>
    [EditionFeature(Feature.PriceLists)]
    public static class PriceListsStringKeys
    {
        /// <summary>
        /// Static readonly, so the key is made once during type initialisation and cannot be
        /// reassigned. Changing the string changes the key every caller receives, while renaming
        /// the field changes only the source references.
        /// </summary>
        public static readonly ResourceKey Lead = ResourceKey.For("pricelists.lead");

        /// <summary>
        /// HowButton uses the "pricelists.how." prefix, as do the How* fields at the end of the
        /// class, even though it is declared near the top.
        /// </summary>
        public static readonly ResourceKey HowButton = ResourceKey.For("pricelists.how.button");

        // Column headings.
        public static readonly ResourceKey ColumnGroup = ResourceKey.For("pricelists.column.group");
        /// <summary>
        /// The column-heading keys share "pricelists.column.". ColumnProduct through ColumnWhere
        /// further down continue the same prefix, so a new heading string must not repeat any of
        /// those nine tails.
        /// </summary>
        public static readonly ResourceKey ColumnCustomers = ResourceKey.For("pricelists.column.customers");
        public static readonly ResourceKey ColumnPricing = ResourceKey.For("pricelists.column.pricing");
        public static readonly ResourceKey ColumnSet = ResourceKey.For("pricelists.column.set");
        public static readonly ResourceKey ColumnHeld = ResourceKey.For("pricelists.column.held");
        public static readonly ResourceKey ColumnChanged = ResourceKey.For("pricelists.column.changed");

        /// <summary>
        /// The retail keys share "pricelists.retail.". RetailPricing and RetailEdit below keep that
        /// prefix despite the blank lines between them.
        /// </summary>
        public static readonly ResourceKey RetailName = ResourceKey.For("pricelists.retail.name");
        public static readonly ResourceKey RetailSub = ResourceKey.For("pricelists.retail.sub");
        public static readonly ResourceKey RetailCustomers = ResourceKey.For("pricelists.retail.customers");

        public static readonly ResourceKey RetailPricing = ResourceKey.For("pricelists.retail.pricing");

        public static readonly ResourceKey RetailEdit = ResourceKey.For("pricelists.retail.edit");

        /// <summary>
        /// GroupSub is the only key under "pricelists.group.". GroupGone further down is
        /// "pricelists.group-gone", joined with a hyphen, so it is a sibling string rather than a
        /// child of that prefix.
        /// </summary>
        public static readonly ResourceKey GroupSub = ResourceKey.For("pricelists.group.sub");

        public static readonly ResourceKey Customers = ResourceKey.For("pricelists.customers");

        /// <summary>
        /// PricingOff, PricingTail and PricingSame share "pricelists.pricing.". RetailPricing does
        /// not use that prefix; its string is "pricelists.retail.pricing".
        /// </summary>
        public static readonly ResourceKey PricingOff = ResourceKey.For("pricelists.pricing.off");

        public static readonly ResourceKey PricingTail = ResourceKey.For("pricelists.pricing.tail");

        public static readonly ResourceKey PricingSame = ResourceKey.For("pricelists.pricing.same");

        /// <summary>
        /// SetCount and SetNone join their words with a hyphen, giving "set-count" and "set-none".
        /// Each is therefore a single segment after "pricelists." and not a child of a "set"
        /// segment.
        /// </summary>
        public static readonly ResourceKey SetCount = ResourceKey.For("pricelists.set-count");

        public static readonly ResourceKey SetNone = ResourceKey.For("pricelists.set-none");

        /// <summary>
        /// HeldBadge and Nothing are single segments directly after "pricelists.", like EditPrices
        /// below, which is stored as "edit-prices".
        /// </summary>
        public static readonly ResourceKey HeldBadge = ResourceKey.For("pricelists.held-badge");
        public static readonly ResourceKey Nothing = ResourceKey.For("pricelists.nothing");

        public static readonly ResourceKey EditPrices = ResourceKey.For("pricelists.edit-prices");

        /// <summary>
        /// FooterGroups is "pricelists.footer.groups" while Footer is plain "pricelists.footer".
        /// One key string is a prefix of the other, yet they are two separate keys.
        /// </summary>
        public static readonly ResourceKey FooterGroups = ResourceKey.For("pricelists.footer.groups");

        public static readonly ResourceKey Footer = ResourceKey.For("pricelists.footer");

        /// <summary>
        /// EmptyGroups and EmptyGrid, declared further down, share "pricelists.empty." and differ
        /// only in the last segment, "groups" against "grid".
        /// </summary>
        public static readonly ResourceKey EmptyGroups = ResourceKey.For("pricelists.empty.groups");

        /// <summary>
        /// FloorLead and FloorText are the only keys under "pricelists.floor.". HowFloor is a
        /// separate key under "pricelists.how.".
        /// </summary>
        public static readonly ResourceKey FloorLead = ResourceKey.For("pricelists.floor.lead");
        public static readonly ResourceKey FloorText = ResourceKey.For("pricelists.floor.text");

        /// <summary>
        /// The note is split into three keys, before, link and after. This keeps the link text as a
        /// key of its own between the two plain parts.
        /// </summary>
        public static readonly ResourceKey NoteBefore = ResourceKey.For("pricelists.note.before");
        public static readonly ResourceKey NoteLink = ResourceKey.For("pricelists.note.link");
        public static readonly ResourceKey NoteAfter = ResourceKey.For("pricelists.note.after");

        /// <summary>
        /// Failed is the bare "pricelists.failed", one segment after the prefix.
        /// </summary>
        public static readonly ResourceKey Failed = ResourceKey.For("pricelists.failed");

        /// <summary>
        /// Refused ("pricelists.refused") is distinct from the five "pricelists.refusal." keys
        /// lower down and from BarRefused ("pricelists.bar.refused").
        /// </summary>
        public static readonly ResourceKey Refused = ResourceKey.For("pricelists.refused");

        public static readonly ResourceKey GroupGone = ResourceKey.For("pricelists.group-gone");

        public static readonly ResourceKey Back = ResourceKey.For("pricelists.back");

        /// <summary>
        /// SearchPlaceholder, SearchName and SearchClear use "pricelists.search.".
        /// PrintPriceListsStringKeys also declares SearchName and SearchClear with
        /// "print-price-lists." strings, so references must name the class to get the right key.
        /// </summary>
        public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("pricelists.search.placeholder");
        public static readonly ResourceKey SearchName = ResourceKey.For("pricelists.search.name");
        public static readonly ResourceKey SearchClear = ResourceKey.For("pricelists.search.clear");
        /// <summary>
        /// All filter keys, including AnyCategory and AnyBrand, use "pricelists.filter.". The field
        /// names drop the Filter word that the strings carry, for example AnyBrand is
        /// "pricelists.filter.any-brand".
        /// </summary>
        public static readonly ResourceKey FilterCategory = ResourceKey.For("pricelists.filter.category");
        public static readonly ResourceKey AnyCategory = ResourceKey.For("pricelists.filter.any-category");
        public static readonly ResourceKey FilterBrand = ResourceKey.For("pricelists.filter.brand");
        public static readonly ResourceKey AnyBrand = ResourceKey.For("pricelists.filter.any-brand");

        /// <summary>
        /// SourceAny, SourceSet and SourceHeld are stored as "filter.source-any",
        /// "filter.source-set" and "filter.source-held". They are hyphenated siblings of
        /// FilterSource's "filter.source", not children of it.
        /// </summary>
        public static readonly ResourceKey FilterSource = ResourceKey.For("pricelists.filter.source");
        public static readonly ResourceKey SourceAny = ResourceKey.For("pricelists.filter.source-any");
        public static readonly ResourceKey SourceSet = ResourceKey.For("pricelists.filter.source-set");
        public static readonly ResourceKey SourceHeld = ResourceKey.For("pricelists.filter.source-held");
        /// <summary>
        /// NoMatches and ClearFilter map to "filter.no-matches" and "filter.clear", so searching
        /// the strings for the field names will not find them.
        /// </summary>
        public static readonly ResourceKey NoMatches = ResourceKey.For("pricelists.filter.no-matches");
        public static readonly ResourceKey ClearFilter = ResourceKey.For("pricelists.filter.clear");

        public static readonly ResourceKey EmptyGrid = ResourceKey.For("pricelists.empty.grid");

        /// <summary>
        /// The product grid headings reuse "pricelists.column." with the tails product, retail,
        /// minimum, vs-retail and where.
        /// </summary>
        public static readonly ResourceKey ColumnProduct = ResourceKey.For("pricelists.column.product");
        public static readonly ResourceKey ColumnRetail = ResourceKey.For("pricelists.column.retail");
        public static readonly ResourceKey ColumnMinimum = ResourceKey.For("pricelists.column.minimum");
        public static readonly ResourceKey ColumnVsRetail = ResourceKey.For("pricelists.column.vs-retail");
        public static readonly ResourceKey ColumnWhere = ResourceKey.For("pricelists.column.where");
        /// <summary>
        /// The Where* keys use "pricelists.where.", not "pricelists.column.where", which belongs to
        /// ColumnWhere alone.
        /// </summary>
        public static readonly ResourceKey WhereSet = ResourceKey.For("pricelists.where.set");
        public static readonly ResourceKey WherePercentage = ResourceKey.For("pricelists.where.percentage");
        public static readonly ResourceKey WhereRetail = ResourceKey.For("pricelists.where.retail");
        public static readonly ResourceKey WhereHeld = ResourceKey.For("pricelists.where.held");

        /// <summary>
        /// MinimumRefusal and MrpRefusal put Refusal last in the field name, while RefusalParent,
        /// RefusalGone and RefusalInvalid put it first. All five strings use "pricelists.refusal.".
        /// </summary>
        public static readonly ResourceKey MinimumRefusal = ResourceKey.For("pricelists.refusal.minimum");
        public static readonly ResourceKey MrpRefusal = ResourceKey.For("pricelists.refusal.mrp");
        public static readonly ResourceKey RefusalParent = ResourceKey.For("pricelists.refusal.parent");
        public static readonly ResourceKey RefusalGone = ResourceKey.For("pricelists.refusal.gone");

        public static readonly ResourceKey RefusalInvalid = ResourceKey.For("pricelists.refusal.invalid");
        /// <summary>
        /// UsePercentage and PriceName are hyphenated single segments, "use-percentage" and
        /// "price-name", directly after "pricelists.".
        /// </summary>
        public static readonly ResourceKey UsePercentage = ResourceKey.For("pricelists.use-percentage");
        public static readonly ResourceKey PriceName = ResourceKey.For("pricelists.price-name");
        /// <summary>
        /// PanelTitle through PanelEmptyHint all use "pricelists.panel.". Two-word tails such as
        /// "change-plain", "wins-none" and "min-title" are hyphenated, so "panel.change" and
        /// "panel.change-plain" are distinct keys.
        /// </summary>
        public static readonly ResourceKey PanelTitle = ResourceKey.For("pricelists.panel.title");

        public static readonly ResourceKey PanelOff = ResourceKey.For("pricelists.panel.off");
        public static readonly ResourceKey PanelRetail = ResourceKey.For("pricelists.panel.retail");
        public static readonly ResourceKey PanelChange = ResourceKey.For("pricelists.panel.change");
        public static readonly ResourceKey PanelChangePlain = ResourceKey.For("pricelists.panel.change-plain");
        public static readonly ResourceKey PanelWins = ResourceKey.For("pricelists.panel.wins");

        public static readonly ResourceKey PanelWinsNone = ResourceKey.For("pricelists.panel.wins-none");
        public static readonly ResourceKey PanelMinTitle = ResourceKey.For("pricelists.panel.min-title");
        public static readonly ResourceKey PanelMinText = ResourceKey.For("pricelists.panel.min-text");
        public static readonly ResourceKey PanelHeld = ResourceKey.For("pricelists.panel.held");
        public static readonly ResourceKey PanelHeldNone = ResourceKey.For("pricelists.panel.held-none");
        public static readonly ResourceKey PanelCustomersTitle = ResourceKey.For("pricelists.panel.customers-title");
        public static readonly ResourceKey PanelCustomersText = ResourceKey.For("pricelists.panel.customers-text");
        public static readonly ResourceKey PanelAudit = ResourceKey.For("pricelists.panel.audit");
        public static readonly ResourceKey PanelEmptyHint = ResourceKey.For("pricelists.panel.empty-hint");
        /// <summary>
        /// TaxIncluded and TaxExcluded are the only keys under "pricelists.tax.".
        /// </summary>
        public static readonly ResourceKey TaxIncluded = ResourceKey.For("pricelists.tax.included");
        public static readonly ResourceKey TaxExcluded = ResourceKey.For("pricelists.tax.excluded");
        /// <summary>
        /// The Bar* keys share "pricelists.bar.". BarBlockedOne and BarBlockedMany are two separate
        /// keys, so choosing between the singular and plural text is left to the code that reads
        /// them.
        /// </summary>
        public static readonly ResourceKey BarCount = ResourceKey.For("pricelists.bar.count");
        public static readonly ResourceKey BarBlockedOne = ResourceKey.For("pricelists.bar.blocked-one");
        public static readonly ResourceKey BarBlockedMany = ResourceKey.For("pricelists.bar.blocked-many");
        public static readonly ResourceKey BarInvalid = ResourceKey.For("pricelists.bar.invalid");
        public static readonly ResourceKey BarTooMany = ResourceKey.For("pricelists.bar.too-many");
        public static readonly ResourceKey BarNote = ResourceKey.For("pricelists.bar.note");
        public static readonly ResourceKey BarRefused = ResourceKey.For("pricelists.bar.refused");

        public static readonly ResourceKey BarPartial = ResourceKey.For("pricelists.bar.partial");
        public static readonly ResourceKey BarDiscard = ResourceKey.For("pricelists.bar.discard");
        public static readonly ResourceKey BarSave = ResourceKey.For("pricelists.bar.save");

        /// <summary>
        /// KeyEscape here is "pricelists.key.escape". PrintPriceListsStringKeys has a KeyEscape of
        /// its own under "print-price-lists.key.".
        /// </summary>
        public static readonly ResourceKey KeyEscape = ResourceKey.For("pricelists.key.escape");

        /// <summary>
        /// Saved is the bare "pricelists.saved", apart from the bar keys and the leave prompt.
        /// </summary>
        public static readonly ResourceKey Saved = ResourceKey.For("pricelists.saved");

        // The leave prompt.
        public static readonly ResourceKey LeaveTitle = ResourceKey.For("pricelists.leave.title");
        /// <summary>
        /// LeaveText, LeaveKeep and LeaveDiscard share "pricelists.leave." with LeaveTitle above
        /// them.
        /// </summary>
        public static readonly ResourceKey LeaveText = ResourceKey.For("pricelists.leave.text");
        public static readonly ResourceKey LeaveKeep = ResourceKey.For("pricelists.leave.keep");
        public static readonly ResourceKey LeaveDiscard = ResourceKey.For("pricelists.leave.discard");

        /// <summary>
        /// HowTitle to HowClose use "pricelists.how.". Each step note appends "-note" with a
        /// hyphen, so "how.step1" and "how.step1-note" are different strings, and a fifth step
        /// would need both forms.
        /// </summary>
        public static readonly ResourceKey HowTitle = ResourceKey.For("pricelists.how.title");
        public static readonly ResourceKey HowLead = ResourceKey.For("pricelists.how.lead");
        public static readonly ResourceKey HowStep1 = ResourceKey.For("pricelists.how.step1");
        public static readonly ResourceKey HowStep1Note = ResourceKey.For("pricelists.how.step1-note");
        public static readonly ResourceKey HowStep2 = ResourceKey.For("pricelists.how.step2");
        public static readonly ResourceKey HowStep2Note = ResourceKey.For("pricelists.how.step2-note");
        public static readonly ResourceKey HowStep3 = ResourceKey.For("pricelists.how.step3");
        public static readonly ResourceKey HowStep3Note = ResourceKey.For("pricelists.how.step3-note");
        public static readonly ResourceKey HowStep4 = ResourceKey.For("pricelists.how.step4");
        public static readonly ResourceKey HowStep4Note = ResourceKey.For("pricelists.how.step4-note");
        public static readonly ResourceKey HowExampleLead = ResourceKey.For("pricelists.how.example-lead");
        public static readonly ResourceKey HowExampleText = ResourceKey.For("pricelists.how.example-text");
        public static readonly ResourceKey HowFloor = ResourceKey.For("pricelists.how.floor");
        public static readonly ResourceKey HowClose = ResourceKey.For("pricelists.how.close");
    }
}
