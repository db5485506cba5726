using System.Globalization;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The resource keys the warranty rules editor speaks with:
/// the cover-term shapes are prose - "For {N} days beyond the store's own" - so they
/// are keyed under the spoken-count discipline instead of composing a word by
/// word in the codebehind.
/// </summary>
public static class WarrantyStringKeys
{
    /// <summary>"For {N} days beyond the store's own" - {N} is the plain number, not a unit letter.</summary>
    public static readonly ResourceKey CoverDays = ResourceKey.For("warranty.cover.days");

    /// <summary>"For {N} months beyond the store's own" - singular when {N} is 1.</summary>
    public static readonly ResourceKey CoverMonths = ResourceKey.For("warranty.cover.months");

    /// <summary>"For {N} years beyond the store's own" - singular when {N} is 1.</summary>
    public static readonly ResourceKey CoverYears = ResourceKey.For("warranty.cover.years");

    /// <summary>"The product's own" - the rule summary's cover clause when there is no cover term at all (maps to <c>CoverAndLabour.Summary</c>'s <c>"carried"</c> branch).</summary>
    public static readonly ResourceKey CoverCarried = ResourceKey.For("warranty.cover.carried");

    /// <summary>"No variants yet" - the editor's emptiness example over {Noun}. {Noun} is the product kind's own plural word ("devices", "products" …) rather than always "variants".</summary>
    public static readonly ResourceKey EditorEmpty = ResourceKey.For("warranty.editor.empty");

    /// <summary>"{How} · {Carried} carries on top. {Empty}." - the editor's opening clause over {Noun}.</summary>
    public static readonly ResourceKey EditorIntro = ResourceKey.For("warranty.editor.intro");

    /// <summary>"A superscript beside the cover"</summary>
    public static readonly ResourceKey ColumnCover = ResourceKey.For("warranty.editor.column.cover");

    /// <summary>"How much"</summary>
    public static readonly ResourceKey ColumnLength = ResourceKey.For("warranty.editor.column.length");

    /// <summary>"The clock's reading at the sale"</summary>
    public static readonly ResourceKey ColumnStarts = ResourceKey.For("warranty.editor.column.starts");

    /// <summary>"Days, months or years"</summary>
    public static readonly ResourceKey ColumnUnit = ResourceKey.For("warranty.editor.column.unit");

    /// <summary>"One more cover"</summary>
    public static readonly ResourceKey EditorAdd = ResourceKey.For("warranty.editor.add");

    /// <summary>"Leave it out" - the once-empty row's own remove control.</summary>
    public static readonly ResourceKey EditorRemove = ResourceKey.For("warranty.editor.remove");

    /// <summary>The terms box' own caption: the wording the whole warranty is held to, the store's own or a carrier's.</summary>
    public static readonly ResourceKey EditorTerms = ResourceKey.For("warranty.editor.terms");

    /// <summary>"A printed carrier's own terms - the store's wording is not what the warranty card prints when this is set." - the terms box' own hint, pluralised and said against its own {Noun} for a group.</summary>
    public static readonly ResourceKey EditorTermsHint = ResourceKey.For("warranty.editor.terms_hint");

    /// <summary>"Beside the cover": the small clause the cover choice itself says over {Noun} for a group, next to <see cref="ColumnCover"/>.</summary>
    public static readonly ResourceKey EditorClosing = ResourceKey.For("warranty.editor.closing");

    /// <summary>"The expiry time" - the hint naming the expiry instant, shown in local time.</summary>
    public static readonly ResourceKey EditorExpiryHint = ResourceKey.For("warranty.editor.expiry_hint");

    /// <summary>"There is a problem with one of the lines - they will not save until it is sorted." - the editor's own refusal note.</summary>
    public static readonly ResourceKey EditorProblem = ResourceKey.For("warranty.editor.problem");

    /// <summary>"days" - the second combo's own entries, spelled as ordinary English nouns rather than a unit <see cref="CultureInfo"/> spells itself.</summary>
    public static readonly ResourceKey UnitDays = ResourceKey.For("warranty.unit.days");

    /// <summary>"months"</summary>
    public static readonly ResourceKey UnitMonths = ResourceKey.For("warranty.unit.months");

    /// <summary>"years"</summary>
    public static readonly ResourceKey UnitYears = ResourceKey.For("warranty.unit.years");

    /// <summary>"from the purchase date on the invoice" - the rule whose warranty starts at the sale.</summary>
    public static readonly ResourceKey RuleFromSale = ResourceKey.For("warranty.rule.sale");

    /// <summary>"Starts on" - the conditions grid's own last column's own header.</summary>
    public static readonly ResourceKey RuleFromDate = ResourceKey.For("warranty.rule.date");

    /// <summary>"The device's own condition, used only when a resale is carried legibly - rule #13" - the conditions grid's own "for" column's own header.</summary>
    public static readonly ResourceKey ColumnFor = ResourceKey.For("warranty.editor.column.for");

    /// <summary>"every device's" - the conditions grid's own "for" column's own blank.</summary>
    public static readonly ResourceKey ForEvery = ResourceKey.For("warranty.for.every");

    /// <summary>"devices that are new" - the name of one of the conditions grid's own "for"-column wordings (a new, current device).</summary>
    public static readonly ResourceKey ForNew = ResourceKey.For("warranty.for.new");

    /// <summary>"devices resold as used" - ditto for a carried resale.</summary>
    public static readonly ResourceKey ForUsed = ResourceKey.For("warranty.for.used");

    /// <summary>"The editor's own opening clause, naming what this file's shape is for."</summary>
    public static readonly ResourceKey EditorIntroFor = ResourceKey.For("warranty.editor.intro_for");

    /// <summary>"What each warranty asks for" - the sale's own per-device warranty summary's own heading.</summary>
    public static readonly ResourceKey SummaryTitle = ResourceKey.For("warranty.given.title");

    /// <summary>"The cashier adjusts any of these to what this customer was actually asked for." - its own footnote.</summary>
    public static readonly ResourceKey SummaryFootnote = ResourceKey.For("warranty.given.footnote");

    /// <summary>"Device" - its own three column headings.</summary>
    public static readonly ResourceKey SummaryColumnDevice = ResourceKey.For("warranty.given.column.device");

    /// <summary>"Given" - its own truthful figure (what this device carries).</summary>
    public static readonly ResourceKey SummaryColumnGets = ResourceKey.For("warranty.given.column.gets");

    /// <summary>"Asked" - the cashier's own wording of what this customer was actually asked for.</summary>
    public static readonly ResourceKey SummaryColumnAsked = ResourceKey.For("warranty.given.column.asked");

    /// <summary>"New device" - its own three row-kind wordings.</summary>
    public static readonly ResourceKey SummaryNewDevice = ResourceKey.For("warranty.given.device.new");

    /// <summary>"Product" - now "Product" for a non-device entry; device_new survives as a fallback key for a caller that still passes it.</summary>
    public static readonly ResourceKey SummaryOpenDevice = ResourceKey.For("warranty.given.device.open");

    /// <summary>"Used device" - kept so the widget's own fallback still names a used device plainly if a caller ever reaches it (v2 findings 2+3).</summary>
    public static readonly ResourceKey SummaryUsedDevice = ResourceKey.For("warranty.given.device.used");

    /// <summary>"No warranty" - its own "given at all" wordings (rule #10, open-device custom line).</summary>
    public static readonly ResourceKey SummaryNoWarranty = ResourceKey.For("warranty.given.none");

    /// <summary>"No warranty" - ditto when nothing at all was asked for.</summary>
    public static readonly ResourceKey SummaryNothing = ResourceKey.For("warranty.given.nothing");

    /// <summary>"Days"</summary>
    public static readonly ResourceKey SummaryDays = ResourceKey.For("warranty.given.days");

    /// <summary>"Months"</summary>
    public static readonly ResourceKey SummaryMonths = ResourceKey.For("warranty.given.months");

    /// <summary>"Years"</summary>
    public static readonly ResourceKey SummaryYears = ResourceKey.For("warranty.given.years");

    /// <summary>"immediately" - its own "start" wordings (at the sale vs. on a chosen date).</summary>
    public static readonly ResourceKey SummaryStartsAtSale = ResourceKey.For("warranty.given.start.sale");

    /// <summary>"on "</summary>
    public static readonly ResourceKey SummaryStartsFromDate = ResourceKey.For("warranty.given.start.date");

    /// <summary>"and still has" - its own wording joining a store cover's own clause beside a carried warranty ("{Store} and still has {Carried}").</summary>
    public static readonly ResourceKey SummaryAlsoStillHas = ResourceKey.For("warranty.given.also_still_has");

    /// <summary>"only still has" - kept distinct from <see cref="SummaryAlsoStillHas"/> for a language that might want the two sentences to read differently.</summary>
    public static readonly ResourceKey SummaryOnlyStillHas = ResourceKey.For("warranty.given.only_still_has");

    /// <summary>"Ends" - its own wording naming when the cover ends ("ends on 2027-05-23").</summary>
    public static readonly ResourceKey SummaryEndsOn = ResourceKey.For("warranty.given.ends_on");

    /// <summary>The summary's own asked-for phrase.</summary>
    public static readonly ResourceKey SummaryAskedTail = ResourceKey.For("warranty.given.asked_tail");
}
