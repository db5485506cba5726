/*
 * Holds the resource keys for Setup's hardware page: the printer list, the scanner and cash
 * drawer, the rules for what a sale does, the add-printer flow and the printer's settings and
 * removal. Each field is a ResourceKey created once, when the type initialises, by ResourceKey.For
 * from a path that always starts with "setup.hardware.". The class has no methods or shared state,
 * and views read the fields directly. Keys for the label printer live in
 * SetupHardwareLabelStringKeys under "setup.hardware.label.", so the TestTitle and TestHint fields
 * here name different entries from the same-named fields there. Most settings come as a label/hint
 * pair, and a few add a synonyms key.
 */
namespace TalroVia.Presentation.Localisation;


/// <summary>
/// Setup's hardware tab — the printers, the other devices and how a sale
/// behaves.
/// </summary>
public static class SetupHardwareStringKeys
{
    /// <summary>Tab title.</summary>
    public static readonly ResourceKey TabDevices = ResourceKey.For("setup.hardware.tab.devices");

    /// <summary>The tabs on the hardware page — printers, other devices,
    /// how a sale behaves.</summary>
    public static readonly ResourceKey TabRules = ResourceKey.For("setup.hardware.tab.rules");

    /// <summary>Tab title.</summary>
    public static readonly ResourceKey TabScanner = ResourceKey.For("setup.hardware.tab.scanner");

    /// <summary>The printer list's big action.</summary>
    public static readonly ResourceKey AddPrinter = ResourceKey.For("setup.hardware.add");

    /// <summary>Heading.</summary>
    public static readonly ResourceKey PrintersTitle = ResourceKey.For("setup.hardware.printers.title");

    /// <summary>Caption.</summary>
    public static readonly ResourceKey PrintersCaption = ResourceKey.For("setup.hardware.printers.caption");

    /// <summary>
    /// NeverWaits sits directly under "setup.hardware." with no group segment, as do AddPrinter,
    /// MakeDefault, IfMissing, PaperOut, Choose, Chosen and Removed.
    /// </summary>
    public static readonly ResourceKey NeverWaits = ResourceKey.For("setup.hardware.never_waits");

    /// <summary>The toggle that makes one printer the default.</summary>
    public static readonly ResourceKey MakeDefault = ResourceKey.For("setup.hardware.make_default");

    /// <summary>Section heading.</summary>
    public static readonly ResourceKey OtherDevicesTitle = ResourceKey.For("setup.hardware.other.title");

    /// <summary>
    /// The scanner and the drawer each have name and line keys. The scanner adds an open key and
    /// the drawer a which key.
    /// </summary>
    public static readonly ResourceKey ScannerName = ResourceKey.For("setup.hardware.scanner.name");

    /// <summary>
    /// ScannerLine's path is "scanner.line", a sibling of "scanner.name".
    /// </summary>
    public static readonly ResourceKey ScannerLine = ResourceKey.For("setup.hardware.scanner.line");

    public static readonly ResourceKey ScannerOpen = ResourceKey.For("setup.hardware.scanner.open");

    /// <summary>
    /// DrawerName starts the drawer group under "setup.hardware.drawer.", which also holds
    /// DrawerHint and DrawerMissing.
    /// </summary>
    public static readonly ResourceKey DrawerName = ResourceKey.For("setup.hardware.drawer.name");

    public static readonly ResourceKey DrawerLine = ResourceKey.For("setup.hardware.drawer.line");

    /// <summary>
    /// DrawerWhich's key ends in "which".
    /// </summary>
    public static readonly ResourceKey DrawerWhich = ResourceKey.For("setup.hardware.drawer.which");

    /// <summary>
    /// OpenAccounts sits under the drawer path as "drawer.accounts", so the field name and the
    /// key's last segment differ.
    /// </summary>
    public static readonly ResourceKey OpenAccounts = ResourceKey.For("setup.hardware.drawer.accounts");

    /// <summary>
    /// IfMissing is one shared key, while ScannerMissing and DrawerMissing below are separate keys
    /// for each device.
    /// </summary>
    public static readonly ResourceKey IfMissing = ResourceKey.For("setup.hardware.if_missing");

    /// <summary>When no scanner is found.</summary>
    public static readonly ResourceKey ScannerMissing = ResourceKey.For("setup.hardware.scanner.missing");

    /// <summary>When no cash drawer is found.</summary>
    public static readonly ResourceKey DrawerMissing = ResourceKey.For("setup.hardware.drawer.missing");

    /// <summary>After-sale guidance heading.</summary>
    public static readonly ResourceKey PaidTitle = ResourceKey.For("setup.hardware.paid.title");

    /// <summary>The printing policy's own heading.</summary>
    public static readonly ResourceKey PolicyLabel = ResourceKey.For("setup.hardware.policy.label");

    /// <summary>
    /// The policy choices always, ask, never and above each come as a name key and a matching
    /// "_hint" key under "setup.hardware.policy.".
    /// </summary>
    public static readonly ResourceKey PolicyHint = ResourceKey.For("setup.hardware.policy.hint");

    /// <summary>
    /// PolicyAlways pairs with PolicyAlwaysHint through the "_hint" suffix on the same segment.
    /// </summary>
    public static readonly ResourceKey PolicyAlways = ResourceKey.For("setup.hardware.policy.always");

    public static readonly ResourceKey PolicyAlwaysHint = ResourceKey.For("setup.hardware.policy.always_hint");

    /// <summary>
    /// PolicyAsk and PolicyAskHint end in "ask" and "ask_hint".
    /// </summary>
    public static readonly ResourceKey PolicyAsk = ResourceKey.For("setup.hardware.policy.ask");

    public static readonly ResourceKey PolicyAskHint = ResourceKey.For("setup.hardware.policy.ask_hint");

    /// <summary>
    /// PolicyNever and PolicyNeverHint end in "never" and "never_hint".
    /// </summary>
    public static readonly ResourceKey PolicyNever = ResourceKey.For("setup.hardware.policy.never");

    public static readonly ResourceKey PolicyNeverHint = ResourceKey.For("setup.hardware.policy.never_hint");

    /// <summary>
    /// PolicyAbove and PolicyAboveHint end in "above" and "above_hint".
    /// </summary>
    public static readonly ResourceKey PolicyAbove = ResourceKey.For("setup.hardware.policy.above");

    public static readonly ResourceKey PolicyAboveHint = ResourceKey.For("setup.hardware.policy.above_hint");

    /// <summary>
    /// One synonyms key serves the whole policy group rather than each choice.
    /// </summary>
    public static readonly ResourceKey PolicySynonyms = ResourceKey.For("setup.hardware.policy.synonyms");

    /// <summary>
    /// The threshold group has an invalid key beside its label and hint, all under
    /// "setup.hardware.threshold.".
    /// </summary>
    public static readonly ResourceKey ThresholdLabel = ResourceKey.For("setup.hardware.threshold.label");

    public static readonly ResourceKey ThresholdHint = ResourceKey.For("setup.hardware.threshold.hint");

    /// <summary>
    /// ThresholdInvalid's path ends in "threshold.invalid".
    /// </summary>
    public static readonly ResourceKey ThresholdInvalid = ResourceKey.For("setup.hardware.threshold.invalid");

    /// <summary>
    /// The copies setting has only label and hint keys, with no synonyms key.
    /// </summary>
    public static readonly ResourceKey CopiesLabel = ResourceKey.For("setup.hardware.copies.label");

    public static readonly ResourceKey CopiesHint = ResourceKey.For("setup.hardware.copies.hint");

    /// <summary>The reprint toggle.</summary>
    public static readonly ResourceKey ReprintLabel = ResourceKey.For("setup.hardware.reprint.label");

    /// <summary>
    /// ReprintHint pairs with ReprintLabel under "setup.hardware.reprint.".
    /// </summary>
    public static readonly ResourceKey ReprintHint = ResourceKey.For("setup.hardware.reprint.hint");

    /// <summary>The shared heading.</summary>
    public static readonly ResourceKey SharedTitle = ResourceKey.For("setup.hardware.shared.title");

    /// <summary>
    /// The shared setting has its own title, label, hint and synonyms keys. RefusedShared near the
    /// end of the class carries its refused-option text.
    /// </summary>
    public static readonly ResourceKey SharedLabel = ResourceKey.For("setup.hardware.shared.label");

    public static readonly ResourceKey SharedHint = ResourceKey.For("setup.hardware.shared.hint");

    /// <summary>What the shared row searches by.</summary>
    public static readonly ResourceKey SharedSynonyms = ResourceKey.For("setup.hardware.shared.synonyms");

    /// <summary>The printing section.</summary>
    public static readonly ResourceKey PrintingTitle = ResourceKey.For("setup.hardware.printing.title");

    /// <summary>
    /// The printing section uses the same four keys as the shared one: title, label, hint and
    /// synonyms.
    /// </summary>
    public static readonly ResourceKey PrintingLabel = ResourceKey.For("setup.hardware.printing.label");

    public static readonly ResourceKey PrintingHint = ResourceKey.For("setup.hardware.printing.hint");

    public static readonly ResourceKey PrintingSynonyms = ResourceKey.For("setup.hardware.printing.synonyms");

    /// <summary>The open-drawer-on-sale row.</summary>
    public static readonly ResourceKey DrawerOnSaleLabel = ResourceKey.For("setup.hardware.drawer_on_sale.label");

    /// <summary>
    /// DrawerOnSaleHint and DrawerOnSaleSynonyms complete the drawer_on_sale triple.
    /// </summary>
    public static readonly ResourceKey DrawerOnSaleHint = ResourceKey.For("setup.hardware.drawer_on_sale.hint");

    public static readonly ResourceKey DrawerOnSaleSynonyms = ResourceKey.For("setup.hardware.drawer_on_sale.synonyms");

    /// <summary>The heading above the drawer's ways.</summary>
    public static readonly ResourceKey DrawerWaysHeading = ResourceKey.For("setup.hardware.drawer_ways.heading");

    /// <summary>One way opens, the other stays.</summary>
    public static readonly ResourceKey DrawerWayOpens = ResourceKey.For("setup.hardware.drawer_ways.opens");

    /// <summary>
    /// DrawerWayOpens and DrawerWayStays end in opens and stays under
    /// "setup.hardware.drawer_ways.".
    /// </summary>
    public static readonly ResourceKey DrawerWayStays = ResourceKey.For("setup.hardware.drawer_ways.stays");

    /// <summary>A note on cash.</summary>
    public static readonly ResourceKey DrawerWayCashNote = ResourceKey.For("setup.hardware.drawer_ways.cash_note");

    /// <summary>The suggestion beside a printer with a drawer line.</summary>
    public static readonly ResourceKey DrawerSuggestNone = ResourceKey.For("setup.hardware.drawer_suggest.none");

    /// <summary>
    /// The two suggestion keys end in none and cash under "setup.hardware.drawer_suggest.".
    /// </summary>
    public static readonly ResourceKey DrawerSuggestCash = ResourceKey.For("setup.hardware.drawer_suggest.cash");

    /// <summary>
    /// The drawer rule is a label/hint pair under "drawer_rule.", separate from the drawer_on_sale
    /// row.
    /// </summary>
    public static readonly ResourceKey DrawerRuleLabel = ResourceKey.For("setup.hardware.drawer_rule.label");

    public static readonly ResourceKey DrawerRuleHint = ResourceKey.For("setup.hardware.drawer_rule.hint");

    /// <summary>
    /// PaperOut's key is "setup.hardware.paper_out". Despite the shared word it is unrelated to
    /// PaperHint's "paper.hint" path.
    /// </summary>
    public static readonly ResourceKey PaperOut = ResourceKey.For("setup.hardware.paper_out");

    /// <summary>
    /// The printer search has a label and a hint under "printers.", together with the synonyms key
    /// below.
    /// </summary>
    public static readonly ResourceKey PrintersSearchLabel = ResourceKey.For("setup.hardware.printers.search_label");

    public static readonly ResourceKey PrintersSearchHint = ResourceKey.For("setup.hardware.printers.search_hint");

    /// <summary>What the printer search reads besides the names.</summary>
    public static readonly ResourceKey PrintersSearchSynonyms = ResourceKey.For("setup.hardware.printers.search_synonyms");

    /// <summary>
    /// ScannerTitle and ScannerWorking share the "setup.hardware.scanner." prefix with ScannerName,
    /// ScannerLine, ScannerOpen and ScannerMissing.
    /// </summary>
    public static readonly ResourceKey ScannerTitle = ResourceKey.For("setup.hardware.scanner.title");

    public static readonly ResourceKey ScannerWorking = ResourceKey.For("setup.hardware.scanner.working");

    /// <summary>
    /// The try group under "setup.hardware.try." holds nine keys: label, read, counts, enter,
    /// after, scanner, typed, hint and clear.
    /// </summary>
    public static readonly ResourceKey TryLabel = ResourceKey.For("setup.hardware.try.label");

    public static readonly ResourceKey TryRead = ResourceKey.For("setup.hardware.try.read");

    public static readonly ResourceKey TryCounts = ResourceKey.For("setup.hardware.try.counts");

    public static readonly ResourceKey TryEnter = ResourceKey.For("setup.hardware.try.enter");

    public static readonly ResourceKey TryAfter = ResourceKey.For("setup.hardware.try.after");

    /// <summary>
    /// TryScanner and TryTyped end in scanner and typed under "try.", apart from the "scanner."
    /// group.
    /// </summary>
    public static readonly ResourceKey TryScanner = ResourceKey.For("setup.hardware.try.scanner");

    public static readonly ResourceKey TryTyped = ResourceKey.For("setup.hardware.try.typed");

    public static readonly ResourceKey TryHint = ResourceKey.For("setup.hardware.try.hint");

    public static readonly ResourceKey TryClear = ResourceKey.For("setup.hardware.try.clear");

    /// <summary>
    /// Prefix, suffix and beep are each a label/hint pair with no synonyms key.
    /// </summary>
    public static readonly ResourceKey PrefixLabel = ResourceKey.For("setup.hardware.prefix.label");

    public static readonly ResourceKey PrefixHint = ResourceKey.For("setup.hardware.prefix.hint");

    public static readonly ResourceKey SuffixLabel = ResourceKey.For("setup.hardware.suffix.label");

    public static readonly ResourceKey SuffixHint = ResourceKey.For("setup.hardware.suffix.hint");

    public static readonly ResourceKey BeepLabel = ResourceKey.For("setup.hardware.beep.label");

    public static readonly ResourceKey BeepHint = ResourceKey.For("setup.hardware.beep.hint");

    /// <summary>The flow's step labels.</summary>
    public static readonly ResourceKey StepHow = ResourceKey.For("setup.hardware.step.how");

    /// <summary>
    /// The step keys how, find and name sit under "setup.hardware.step.". HowHeading below is a
    /// separate key under "how.".
    /// </summary>
    public static readonly ResourceKey StepFind = ResourceKey.For("setup.hardware.step.find");

    public static readonly ResourceKey StepName = ResourceKey.For("setup.hardware.step.name");

    /// <summary>How to connect.</summary>
    public static readonly ResourceKey HowHeading = ResourceKey.For("setup.hardware.how.heading");

    /// <summary>
    /// Each of the four routes (usb, bluetooth, network and windows) has a route key, a "_hint" key
    /// and a Find key under "setup.hardware.find.".
    /// </summary>
    public static readonly ResourceKey RouteUsb = ResourceKey.For("setup.hardware.route.usb");

    public static readonly ResourceKey RouteUsbHint = ResourceKey.For("setup.hardware.route.usb_hint");

    public static readonly ResourceKey RouteBluetooth = ResourceKey.For("setup.hardware.route.bluetooth");

    public static readonly ResourceKey RouteBluetoothHint = ResourceKey.For("setup.hardware.route.bluetooth_hint");

    public static readonly ResourceKey RouteNetwork = ResourceKey.For("setup.hardware.route.network");

    public static readonly ResourceKey RouteNetworkHint = ResourceKey.For("setup.hardware.route.network_hint");

    public static readonly ResourceKey RouteWindows = ResourceKey.For("setup.hardware.route.windows");

    public static readonly ResourceKey RouteWindowsHint = ResourceKey.For("setup.hardware.route.windows_hint");

    /// <summary>
    /// FindUsb through FindWindows use the four route names in the same order as the route keys.
    /// </summary>
    public static readonly ResourceKey FindUsb = ResourceKey.For("setup.hardware.find.usb");

    public static readonly ResourceKey FindBluetooth = ResourceKey.For("setup.hardware.find.bluetooth");

    public static readonly ResourceKey FindNetwork = ResourceKey.For("setup.hardware.find.network");

    public static readonly ResourceKey FindWindows = ResourceKey.For("setup.hardware.find.windows");

    /// <summary>
    /// Choose and Chosen are separate keys directly under "setup.hardware.".
    /// </summary>
    public static readonly ResourceKey Choose = ResourceKey.For("setup.hardware.choose");

    /// <summary>How the chosen printer is marked.</summary>
    public static readonly ResourceKey Chosen = ResourceKey.For("setup.hardware.chosen");

    /// <summary>
    /// NotFoundTitle heads the notfound group, whose three numbered entries follow.
    /// </summary>
    public static readonly ResourceKey NotFoundTitle = ResourceKey.For("setup.hardware.notfound.title");

    /// <summary>
    /// NotFoundOne, NotFoundTwo and NotFoundThree map to "notfound.1", "notfound.2" and
    /// "notfound.3". The field names spell the numbers while the paths use digits.
    /// </summary>
    public static readonly ResourceKey NotFoundOne = ResourceKey.For("setup.hardware.notfound.1");

    public static readonly ResourceKey NotFoundTwo = ResourceKey.For("setup.hardware.notfound.2");

    public static readonly ResourceKey NotFoundThree = ResourceKey.For("setup.hardware.notfound.3");

    /// <summary>
    /// NameHint, PaperHint and ColumnsHint are lone hint keys with no label partner in this class.
    /// </summary>
    public static readonly ResourceKey NameHint = ResourceKey.For("setup.hardware.name.hint");

    public static readonly ResourceKey PaperHint = ResourceKey.For("setup.hardware.paper.hint");

    public static readonly ResourceKey ColumnsHint = ResourceKey.For("setup.hardware.columns.hint");

    /// <summary>
    /// The cut setting has a label and a hint plus three choice keys: full, partial and none.
    /// </summary>
    public static readonly ResourceKey CutLabel = ResourceKey.For("setup.hardware.cut.label");

    public static readonly ResourceKey CutHint = ResourceKey.For("setup.hardware.cut.hint");

    public static readonly ResourceKey CutFull = ResourceKey.For("setup.hardware.cut.full");

    public static readonly ResourceKey CutPartial = ResourceKey.For("setup.hardware.cut.partial");

    public static readonly ResourceKey CutNone = ResourceKey.For("setup.hardware.cut.none");

    /// <summary>
    /// The feed setting is a label/hint pair. RefusedFeed near the end holds its refused-option
    /// text.
    /// </summary>
    public static readonly ResourceKey FeedLabel = ResourceKey.For("setup.hardware.feed.label");

    public static readonly ResourceKey FeedHint = ResourceKey.For("setup.hardware.feed.hint");

    /// <summary>
    /// The pulse setting is a label/hint pair. RefusedPulse near the end holds its refused-option
    /// text.
    /// </summary>
    public static readonly ResourceKey PulseLabel = ResourceKey.For("setup.hardware.pulse.label");

    public static readonly ResourceKey PulseHint = ResourceKey.For("setup.hardware.pulse.hint");

    /// <summary>
    /// DrawerHint's path is "drawer.hint", which differs from the drawer_on_sale and drawer_rule
    /// hint keys.
    /// </summary>
    public static readonly ResourceKey DrawerHint = ResourceKey.For("setup.hardware.drawer.hint");

    /// <summary>
    /// DefaultHint sits under "default.", apart from MakeDefault's "make_default".
    /// </summary>
    public static readonly ResourceKey DefaultHint = ResourceKey.For("setup.hardware.default.hint");

    /// <summary>
    /// TestTitle and TestHint here resolve to "setup.hardware.test.title" and
    /// "setup.hardware.test.hint". Qualify them by class, because SetupHardwareLabelStringKeys has
    /// fields with the same names.
    /// </summary>
    public static readonly ResourceKey TestTitle = ResourceKey.For("setup.hardware.test.title");

    public static readonly ResourceKey TestHint = ResourceKey.For("setup.hardware.test.hint");

    /// <summary>
    /// SavePrinter and CancelFlow sit directly under "setup.hardware." as "save_printer" and
    /// "cancel_flow".
    /// </summary>
    public static readonly ResourceKey SavePrinter = ResourceKey.For("setup.hardware.save_printer");

    public static readonly ResourceKey CancelFlow = ResourceKey.For("setup.hardware.cancel_flow");

    /// <summary>
    /// ConnectedBy's key is "connected_by".
    /// </summary>
    public static readonly ResourceKey ConnectedBy = ResourceKey.For("setup.hardware.connected_by");

    /// <summary>
    /// BackToHardware's key ends in "back".
    /// </summary>
    public static readonly ResourceKey BackToHardware = ResourceKey.For("setup.hardware.back");

    /// <summary>
    /// SettingsTitle sits under "settings.", apart from the "now." and "more." groups that follow.
    /// </summary>
    public static readonly ResourceKey SettingsTitle = ResourceKey.For("setup.hardware.settings.title");

    /// <summary>The settings' live strip.</summary>
    public static readonly ResourceKey NowTitle = ResourceKey.For("setup.hardware.now.title");

    /// <summary>
    /// StateLabel sits under "now." with NowTitle, so its path ends in "now.state".
    /// </summary>
    public static readonly ResourceKey StateLabel = ResourceKey.For("setup.hardware.now.state");

    /// <summary>The settings' show-more toggle.</summary>
    public static readonly ResourceKey MoreShow = ResourceKey.For("setup.hardware.more.show");

    /// <summary>
    /// MoreHide pairs with MoreShow under "setup.hardware.more.".
    /// </summary>
    public static readonly ResourceKey MoreHide = ResourceKey.For("setup.hardware.more.hide");

    /// <summary>The remove control at the bottom of the settings.</summary>
    public static readonly ResourceKey RemoveTitle = ResourceKey.For("setup.hardware.remove.title");

    /// <summary>
    /// With RemoveTitle, the keys down to RemoveConfirm make nine under "setup.hardware.remove.".
    /// RemoveRefused adds a tenth, while Removed is "setup.hardware.removed", outside that group.
    /// </summary>
    public static readonly ResourceKey RemoveHint = ResourceKey.For("setup.hardware.remove.hint");

    public static readonly ResourceKey RemoveButton = ResourceKey.For("setup.hardware.remove.button");

    public static readonly ResourceKey RemoveDialogTitle = ResourceKey.For("setup.hardware.remove.dialog_title");

    public static readonly ResourceKey RemoveNote = ResourceKey.For("setup.hardware.remove.note");

    /// <summary>
    /// RemoveWaiting, RemoveReprint and RemoveKeep end in waiting, reprint and keep under
    /// "remove.".
    /// </summary>
    public static readonly ResourceKey RemoveWaiting = ResourceKey.For("setup.hardware.remove.waiting");

    public static readonly ResourceKey RemoveReprint = ResourceKey.For("setup.hardware.remove.reprint");

    public static readonly ResourceKey RemoveKeep = ResourceKey.For("setup.hardware.remove.keep");

    /// <summary>
    /// RemoveConfirm's path ends in "remove.confirm".
    /// </summary>
    public static readonly ResourceKey RemoveConfirm = ResourceKey.For("setup.hardware.remove.confirm");

    /// <summary>Shown after the printer is gone.</summary>
    public static readonly ResourceKey Removed = ResourceKey.For("setup.hardware.removed");

    /// <summary>When the removal's own save refuses.</summary>
    public static readonly ResourceKey RemoveRefused = ResourceKey.For("setup.hardware.remove.refused");

    /// <summary>When "Back to printers" meets unsaved edits.</summary>
    public static readonly ResourceKey UnsavedBack = ResourceKey.For("setup.hardware.unsaved_back");

    /// <summary>Refused-option guidance.</summary>
    public static readonly ResourceKey RefusedFeed = ResourceKey.For("setup.hardware.refused.feed");

    /// <summary>
    /// RefusedFeed, RefusedPulse and RefusedShared share their last segment with the feed, pulse
    /// and shared settings.
    /// </summary>
    public static readonly ResourceKey RefusedPulse = ResourceKey.For("setup.hardware.refused.pulse");

    public static readonly ResourceKey RefusedShared = ResourceKey.For("setup.hardware.refused.shared");

    /// <summary>
    /// LiteLine's key is "setup.hardware.lite.line", the only key in this class under "lite.".
    /// </summary>
    public static readonly ResourceKey LiteLine = ResourceKey.For("setup.hardware.lite.line");
}
