namespace TalroVia.Presentation.Localisation;

public static class DeviceWarrantyStringKeys
{
    /// <summary>
    /// The Refused keys give the reason a warranty was turned down; the Line keys below state the
    /// same four cases as a line in a list.
    /// </summary>
    public static readonly ResourceKey RefusedNotUsed = ResourceKey.For("device.warranty.refused.not_used");
    public static readonly ResourceKey RefusedNotACover = ResourceKey.For("device.warranty.refused.not_a_cover");
    public static readonly ResourceKey RefusedEnded = ResourceKey.For("device.warranty.refused.ended");
    public static readonly ResourceKey RefusedTooFar = ResourceKey.For("device.warranty.refused.too_far");
    public static readonly ResourceKey LineNotUsed = ResourceKey.For("device.warranty.line.not_used");
    public static readonly ResourceKey LineNotACover = ResourceKey.For("device.warranty.line.not_a_cover");
    public static readonly ResourceKey LineEnded = ResourceKey.For("device.warranty.line.ended");

    /// <summary>
    /// A warranty starting this far from the date on the sale. Checked where the sale is made, so its
    /// wording never reaches a till. The synced form says the same thing in <c>DeviceWarrantyFacts</c>.
    /// </summary>
    public static readonly ResourceKey LineTooFar = ResourceKey.For("device.warranty.line.too_far");
    /// <summary>
    /// These keys refuse an installed date, and they fall under "device.installed" rather than
    /// "device.warranty".
    /// </summary>
    public static readonly ResourceKey InstalledFuture = ResourceKey.For("device.installed.refused.future");
    public static readonly ResourceKey InstalledBeforeSale = ResourceKey.For("device.installed.refused.before_sale");
    public static readonly ResourceKey InstalledNoCover = ResourceKey.For("device.installed.refused.no_cover");
    public static readonly ResourceKey InstalledNotInstallable = ResourceKey.For("device.installed.refused.not_installable");
    public static readonly ResourceKey Column = ResourceKey.For("device.warranty.column");
    public static readonly ResourceKey None = ResourceKey.For("device.warranty.none");
    public static readonly ResourceKey DateLabel = ResourceKey.For("device.warranty.date_label");
    public static readonly ResourceKey Heading = ResourceKey.For("device.warranty.heading");
    public static readonly ResourceKey Left = ResourceKey.For("device.warranty.left");
    public static readonly ResourceKey LeftHint = ResourceKey.For("device.warranty.left_hint");

    /// <summary>
    /// There are three hints, one for each place the warranty is entered: the box, the edit, and
    /// the sale.
    /// </summary>
    public static readonly ResourceKey HintBox = ResourceKey.For("device.warranty.hint.box");
    public static readonly ResourceKey HintEdit = ResourceKey.For("device.warranty.hint.edit");
    public static readonly ResourceKey HintSale = ResourceKey.For("device.warranty.hint.sale");
    public static readonly ResourceKey Prefilled = ResourceKey.For("device.warranty.prefilled");
    public static readonly ResourceKey PrefilledCover = ResourceKey.For("device.warranty.prefilled_cover");
    public static readonly ResourceKey TextFromSale = ResourceKey.For("device.warranty.text.sale");
    public static readonly ResourceKey TextFromDate = ResourceKey.For("device.warranty.text.date");
    public static readonly ResourceKey TextShort = ResourceKey.For("device.warranty.text.short");
    /// <summary>
    /// The Given keys say how the warranty was granted: new with a date, new, or only for used
    /// devices.
    /// </summary>
    public static readonly ResourceKey GivenNewDate = ResourceKey.For("device.warranty.given.new_date");
    public static readonly ResourceKey GivenNew = ResourceKey.For("device.warranty.given.new");
    public static readonly ResourceKey GivenUsedOnly = ResourceKey.For("device.warranty.given.used_only");
    public static readonly ResourceKey AlsoAtSale = ResourceKey.For("device.warranty.also_at_sale");
    public static readonly ResourceKey AlsoAtNextSale = ResourceKey.For("device.warranty.also_at_next_sale");

    /// <summary>The holding cover's own date — editable on its own, unlike the sale-time date.</summary>
    public static readonly ResourceKey InstalledOnLabel = ResourceKey.For("device.warranty.installed_on");
    public static readonly ResourceKey InstalledOnHint = ResourceKey.For("device.warranty.installed_on_hint");
    public static readonly ResourceKey BrandName = ResourceKey.For("device.warranty.brand_name");

    /// <summary>
    /// The cover's own start date, in the same fields as the installed-date filter above it. Its column,
    /// placeholder and cleared state are all the installed-date's own (a cover has either one or neither);
    /// only its label belongs to it.
    /// </summary>
    public static readonly ResourceKey StartColumn = ResourceKey.For("device.warranty.start_column");

    /// <summary>
    /// The cover-side start date's own label. Windows shortens it — the window is too narrow for two long
    /// labels in a bar of three fields — but the long form is the source.
    /// </summary>
    public static readonly ResourceKey StartDateLabel = ResourceKey.For("device.warranty.start_date_label");
    public static readonly ResourceKey StartNone = ResourceKey.For("device.warranty.start_none");
    public static readonly ResourceKey StartHint = ResourceKey.For("device.warranty.start_hint");

    /// <summary>A from-date that has not come yet. Checked at sale time against today in Pakistan, like the rest of the dates.</summary>
    public static readonly ResourceKey RefusedStartFuture = ResourceKey.For("device.warranty.refused.start_future");

    /// <summary>
    /// The buyer has the device off the till for an installation. Owed to the buyer under PECA — both
    /// "enroll anywhere or at our service centre" and "free of cost". The cover's own authorised holders
    /// carry none of this: they are dealers, and not the consumer the law is written for.
    /// </summary>
    public static readonly ResourceKey InstalledAction = ResourceKey.For("device.installed.action");
    public static readonly ResourceKey InstalledTitle = ResourceKey.For("device.installed.title");
    public static readonly ResourceKey InstalledBodySold = ResourceKey.For("device.installed.body.sold");
    public static readonly ResourceKey InstalledBodyHeld = ResourceKey.For("device.installed.body.held");
    public static readonly ResourceKey InstalledField = ResourceKey.For("device.installed.field");
    public static readonly ResourceKey InstalledFieldHintSale = ResourceKey.For("device.installed.field_hint_sale");
    public static readonly ResourceKey InstalledFieldHintHeld = ResourceKey.For("device.installed.field_hint_held");
    public static readonly ResourceKey InstalledColumnCover = ResourceKey.For("device.installed.column_cover");
    public static readonly ResourceKey InstalledColumnEnds = ResourceKey.For("device.installed.column_ends");
    public static readonly ResourceKey InstalledCoverRow = ResourceKey.For("device.installed.cover_row");
    public static readonly ResourceKey InstalledEndsUnknown = ResourceKey.For("device.installed.ends_unknown");
    public static readonly ResourceKey InstalledSaved = ResourceKey.For("device.installed.saved");

    /// <summary>
    /// These keys use the "devices.cover" prefix, plural, and differ from "device.warranty"; keep
    /// the prefix as it stands when adding keys next to them.
    /// </summary>
    public static readonly ResourceKey LineStartsInstall = ResourceKey.For("devices.cover.line.starts_install");
    public static readonly ResourceKey LineUntil = ResourceKey.For("devices.cover.line.until");

    /// <summary>
    /// "{0} carries the cover" — shown for a cover that runs on a separate warranty of its own. The
    /// carried date is never edited; the cover's own start and end sit in the cover box.
    /// </summary>
    public static readonly ResourceKey LineCarried = ResourceKey.For("devices.cover.line.carried");

    /// <summary>"{0} ends {1}" — an installed cover that has run out.</summary>
    public static readonly ResourceKey CoverLineEnded = ResourceKey.For("devices.cover.line.ended");
    /// <summary>
    /// This is the strip's own wording for an ended cover, separate from the list line above it.
    /// </summary>
    public static readonly ResourceKey StripEnded = ResourceKey.For("devices.strip.ended");

    /// <summary>A separately-purchased cover's dates, stated before its sale has been recorded.</summary>
    public static readonly ResourceKey StripStartsOnInstallation = ResourceKey.For("devices.strip.starts_on_installation");
}
