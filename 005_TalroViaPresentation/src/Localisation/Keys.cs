using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The devices, buying — <see cref="TalroVia.Application.Features.Devices.Buying.DeviceBuyingViewModel"/>
/// and the window that shows it.
///
/// <para><b><see cref="EditionFeatureAttribute">Plan tier: Full.</see></b> This view-model
/// holds a <c>DeviceUnitGrid</c>. A Trial binary resolves none of it, so a line going in
/// would be checked against nothing and red chrome with no note would say nothing either way.
/// A grid-less Trial runs the catalogue flow, exactly as before this feature existed. See
/// <c>memory/contracts/trial-excludes-features.md</c> for what belongs in the Full tier.</para>
/// </summary>
[EditionFeature(Feature.TradeIn)]
public static class DeviceBuyingStringKeys
{
    /// <summary>
    /// The place a device's money went when the sale made no sense, and nothing else did. Shared
    /// with the catalogue flow, whose save is refused for the same reason and says the same
    /// sentence — one key, so the two stay the same sentence.
    /// </summary>
    public static readonly ResourceKey ReasonBought = ResourceKey.For("device.buy.reason_bought");

    /// <summary>
    /// The "device.buy." prefix groups every key in this class. A new key that leaves it out is
    /// looked up under a different group than its neighbours.
    /// </summary>
    public static readonly ResourceKey Heading = ResourceKey.For("device.buy.heading");
    public static readonly ResourceKey FieldFrom = ResourceKey.For("device.buy.field_from");
    public static readonly ResourceKey SellerPlaceholder = ResourceKey.For("device.buy.seller_placeholder");

    /// <summary>
    /// SellerNone and SellerClear are separate keys, so the empty state and the clearing action can
    /// be worded apart in each language.
    /// </summary>
    public static readonly ResourceKey SellerNone = ResourceKey.For("device.buy.seller_none");
    public static readonly ResourceKey SellerClear = ResourceKey.For("device.buy.seller_clear");
    public static readonly ResourceKey SellerSupplier = ResourceKey.For("device.buy.seller_supplier");
    public static readonly ResourceKey SellerCustomer = ResourceKey.For("device.buy.seller_customer");
    public static readonly ResourceKey AddCustomer = ResourceKey.For("device.buy.add_customer");
    public static readonly ResourceKey SellerBecomes = ResourceKey.For("device.buy.seller_becomes");

    /// <summary>
    /// CNIC stays as the field's own name here, as in the rest of the class.
    /// </summary>
    public static readonly ResourceKey FieldCnic = ResourceKey.For("device.buy.field_cnic");
    public static readonly ResourceKey CnicHint = ResourceKey.For("device.buy.cnic_hint");

    public static readonly ResourceKey FieldAddress = ResourceKey.For("device.buy.field_address");
    public static readonly ResourceKey AddressHint = ResourceKey.For("device.buy.address_hint");

    public static readonly ResourceKey SellerOwns = ResourceKey.For("device.buy.seller_owns");
    public static readonly ResourceKey SellerDevicesNote = ResourceKey.For("device.buy.seller_devices_note");
    public static readonly ResourceKey SellerOwnsNote = ResourceKey.For("device.buy.seller_owns_note");

    /// <summary>
    /// FieldBill and FieldPaid are separate keys, and the VPaidExceeds check compares the two.
    /// </summary>
    public static readonly ResourceKey FieldBill = ResourceKey.For("device.buy.field_bill");
    public static readonly ResourceKey FieldPaid = ResourceKey.For("device.buy.field_paid");
    public static readonly ResourceKey PaidHint = ResourceKey.For("device.buy.paid_hint");
    /// <summary>
    /// FieldHow labels the payment-method choice. NoMethod is shown when no method is available,
    /// and VNoMethod when none is picked.
    /// </summary>
    public static readonly ResourceKey FieldHow = ResourceKey.For("device.buy.field_how");
    public static readonly ResourceKey PayOption = ResourceKey.For("device.buy.pay_option");
    public static readonly ResourceKey NoMethod = ResourceKey.For("device.buy.no_method");

    // {0}: the bill. {1}: the date typed.
    public static readonly ResourceKey TotalLine = ResourceKey.For("device.buy.total_line");
    // {0}: what was left off the slip. {1}: the supplier.
    public static readonly ResourceKey OwedLine = ResourceKey.For("device.buy.owed_line");

    /// <summary>
    /// The order keys follow the same pattern as the seller keys: field, placeholder, none, clear.
    /// </summary>
    public static readonly ResourceKey FieldOrder = ResourceKey.For("device.buy.field_order");
    public static readonly ResourceKey OrderPlaceholder = ResourceKey.For("device.buy.order_placeholder");
    public static readonly ResourceKey OrderNone = ResourceKey.For("device.buy.order_none");
    public static readonly ResourceKey OrderClear = ResourceKey.For("device.buy.order_clear");
    // {0}: outstanding. {1}: ordered. {2}: bought so far.
    public static readonly ResourceKey OrderDetail = ResourceKey.For("device.buy.order_detail");
    public static readonly ResourceKey OrderHint = ResourceKey.For("device.buy.order_hint");

    // {0}: the order's id. {1}: how many of it are left to buy.
    public static readonly ResourceKey OrderLine = ResourceKey.For("device.buy.order_line");

    // ---------- problems with the whole thing -----------------------------------------

    public static readonly ResourceKey VSellerRequired = ResourceKey.For("device.buy.v_seller_required");
    /// <summary>
    /// The V prefix marks a validation message, and the key text carries it as "v_". Keep the two
    /// in step so a search on either finds the other.
    /// </summary>
    public static readonly ResourceKey VCnicRequired = ResourceKey.For("device.buy.v_cnic_required");
    public static readonly ResourceKey VCnic = ResourceKey.For("device.buy.v_cnic");
    public static readonly ResourceKey VSellerPhone = ResourceKey.For("device.buy.v_seller_phone");
    public static readonly ResourceKey VSellerOwns = ResourceKey.For("device.buy.v_seller_owns");
    public static readonly ResourceKey VSellerDetails = ResourceKey.For("device.buy.v_seller_details");
    public static readonly ResourceKey VPaidInvalid = ResourceKey.For("device.buy.v_paid_invalid");
    public static readonly ResourceKey VPaidExceeds = ResourceKey.For("device.buy.v_paid_exceeds");
    public static readonly ResourceKey VNoMethod = ResourceKey.For("device.buy.v_no_method");
    public static readonly ResourceKey VSeller = ResourceKey.For("device.buy.v_seller");
    public static readonly ResourceKey VFixBilling = ResourceKey.For("device.buy.v_fix_billing");
    public static readonly ResourceKey VUnknownSupplier = ResourceKey.For("device.buy.v_unknown_supplier");
    /// <summary>
    /// VNoLines sits in the whole-purchase group, not the per-line group below, because it is
    /// raised when there are no lines at all.
    /// </summary>
    public static readonly ResourceKey VNoLines = ResourceKey.For("device.buy.v_no_lines");

    // ---------- problems with individual lines ---------------------------------------

    public static readonly ResourceKey VUnknownProduct = ResourceKey.For("device.buy.v_unknown_product");
    public static readonly ResourceKey VNotStocked = ResourceKey.For("device.buy.v_not_stocked");

    // ---------- turning it in --------------------------------------------------------

    public static readonly ResourceKey VDevices = ResourceKey.For("device.buy.v_devices");
    /// <summary>
    /// The keys from here to VOther are the messages for a submission that is turned back. VOther
    /// is the one left for any outcome none of the others name.
    /// </summary>
    public static readonly ResourceKey VPermission = ResourceKey.For("device.buy.v_permission");
    public static readonly ResourceKey VUnavailable = ResourceKey.For("device.buy.v_unavailable");
    public static readonly ResourceKey VNoSeries = ResourceKey.For("device.buy.v_no_series");
    public static readonly ResourceKey VDrawer = ResourceKey.For("device.buy.v_drawer");
    public static readonly ResourceKey VExceedsDrawer = ResourceKey.For("device.buy.v_exceeds_drawer");
    public static readonly ResourceKey VInsufficient = ResourceKey.For("device.buy.v_insufficient");
    public static readonly ResourceKey VDenied = ResourceKey.For("device.buy.v_denied");
    public static readonly ResourceKey VOther = ResourceKey.For("device.buy.v_other");

    /// <summary>
    /// The order checks have their own keys, apart from the seller and drawer ones above, so each
    /// refusal names the order rather than the purchase.
    /// </summary>
    public static readonly ResourceKey VOrderPermission = ResourceKey.For("device.buy.v_order_permission");
    public static readonly ResourceKey VUnknownOrder = ResourceKey.For("device.buy.v_unknown_order");
    public static readonly ResourceKey VOrderSupplier = ResourceKey.For("device.buy.v_order_supplier");

    public static readonly ResourceKey VOrderClosed = ResourceKey.For("device.buy.v_order_closed");
    public static readonly ResourceKey VOrderLine = ResourceKey.For("device.buy.v_order_line");
    public static readonly ResourceKey VBeyond = ResourceKey.For("device.buy.v_beyond");

    // {0}: the notice. {1}: what would look busy.
    public static readonly ResourceKey Bought = ResourceKey.For("device.buy.bought");
    // {0}: bought. {1}: owed. {2}: what would look busy.
    public static readonly ResourceKey BoughtOwed = ResourceKey.For("device.buy.bought_owed");
    /// <summary>
    /// BoughtDuplicate has no format arguments listed. Bought and BoughtReplayed take the ones
    /// noted beside them.
    /// </summary>
    public static readonly ResourceKey BoughtDuplicate = ResourceKey.For("device.buy.bought_duplicate");
    // {0}: bought before. {1}: the tale.
    public static readonly ResourceKey BoughtReplayed = ResourceKey.For("device.buy.bought_replayed");

    // ---------- the nested window: a new customer ------------------------------------

    public static readonly ResourceKey NcTitle = ResourceKey.For("device.buy.nc_title");
    /// <summary>
    /// The "nc_" keys belong to the nested new-customer window. They keep the "device.buy." prefix
    /// because that window opens from this screen.
    /// </summary>
    public static readonly ResourceKey NcIntro = ResourceKey.For("device.buy.nc_intro");
    public static readonly ResourceKey NcName = ResourceKey.For("device.buy.nc_name");
    public static readonly ResourceKey NcPhone = ResourceKey.For("device.buy.nc_phone");
    public static readonly ResourceKey NcNote = ResourceKey.For("device.buy.nc_note");
    public static readonly ResourceKey NcAdd = ResourceKey.For("device.buy.nc_add");

    // ---------- the nested window: an existing customer ------------------------------
    // For a devices sale only; refused elsewhere.

    public static readonly ResourceKey NcVName = ResourceKey.For("device.buy.nc_v_name");
    /// <summary>Another customer already has that phone.</summary>
    public static readonly ResourceKey NcVPhoneTaken = ResourceKey.For("device.buy.nc_v_phone_taken");
    /// <summary>
    /// NcVDenied and NcVFailed are kept apart so a permission refusal and any other failed save
    /// read differently.
    /// </summary>
    public static readonly ResourceKey NcVDenied = ResourceKey.For("device.buy.nc_v_denied");
    public static readonly ResourceKey NcVFailed = ResourceKey.For("device.buy.nc_v_failed");

    /// <summary>For a supplier being edited. No phone row, no seller block.</summary>
    public static readonly ResourceKey EcTitle = ResourceKey.For("device.buy.ec_title");
    /// <summary>
    /// The "ec_" keys mirror the "nc_" set for the supplier being edited. They have no phone key,
    /// as the summary above says.
    /// </summary>
    public static readonly ResourceKey EcIntro = ResourceKey.For("device.buy.ec_intro");
    public static readonly ResourceKey EcNote = ResourceKey.For("device.buy.ec_note");
    public static readonly ResourceKey EcSave = ResourceKey.For("device.buy.ec_save");
    public static readonly ResourceKey EcVDenied = ResourceKey.For("device.buy.ec_v_denied");
    public static readonly ResourceKey EcVFailed = ResourceKey.For("device.buy.ec_v_failed");

    /// <summary>The seller block by a supplier: the pencil on the phone row.</summary>
    public static readonly ResourceKey SellerEdit = ResourceKey.For("device.buy.seller_edit");

    /// <summary>The phone row as a pencil. Say what it does and where the rest went.</summary>
    public static readonly ResourceKey VSellerPhonePencil = ResourceKey.For("device.buy.v_seller_phone_pencil");

    /// <summary>
    /// This is the supplier counterpart of VSellerPhonePencil above, kept as its own key so the two
    /// can be worded differently.
    /// </summary>
    public static readonly ResourceKey VSellerPhoneSupplier = ResourceKey.For("device.buy.v_seller_phone_supplier");
}

/// <summary>
/// The devices, in — <see cref="TalroVia.Application.Features.Devices.Capture.DeviceCaptureViewModel"/>
/// and <see cref="TalroVia.Application.Features.Devices.Capture.DeviceCaptureRow"/>, which render
/// the table under a goods purchase and the form under a started sale.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public static class DeviceCaptureStringKeys
{
    // ---- the two places it appears -------------------------------------------------

    /// <summary>The heading of the table under a goods purchase.</summary>
    public static readonly ResourceKey TitleTable = ResourceKey.For("device.capture.title_table");

    /// <summary>The heading of the form for one handset, under a started sale.</summary>
    public static readonly ResourceKey TitleForm = ResourceKey.For("device.capture.title_form");

    /// <summary>The form's heading once the handset has been named: "Samsung A15 · 12,000".</summary>
    public static readonly ResourceKey SubtitleWithCost = ResourceKey.For("device.capture.subtitle_with_cost");

    /// <summary>
    /// Under the condition field, in the goods table: it sets the line when the channel is the
    /// only device on it, and starts that handset's own.
    /// The form shows nothing here — there there is no line the typed value could set.
    /// </summary>
    public static readonly ResourceKey ConditionHint = ResourceKey.For("device.capture.condition_hint");

    /// <summary>The first cell of a devices row, where the product name would be.</summary>
    public static readonly ResourceKey ConditionName = ResourceKey.For("device.capture.condition_name");

    /// <summary>
    /// The three code columns are separate keys, so a language can word serial, IMEI and MAC
    /// independently.
    /// </summary>
    public static readonly ResourceKey ColumnSerial = ResourceKey.For("device.capture.column_serial");
    public static readonly ResourceKey ColumnImei = ResourceKey.For("device.capture.column_imei");
    public static readonly ResourceKey ColumnMac = ResourceKey.For("device.capture.column_mac");
    /// <summary>
    /// RowsName labels the rows as a whole, while RowOpen is the action on one row.
    /// </summary>
    public static readonly ResourceKey RowsName = ResourceKey.For("device.capture.rows_name");
    public static readonly ResourceKey RowOpen = ResourceKey.For("device.capture.row_open");

    // ---- the strip of highlights (one per status) -----------------------------------

    /// <summary>"{0} held" — {0} the count holding.</summary>
    public static readonly ResourceKey PillHeld = ResourceKey.For("device.capture.pill_held");

    /// <summary>"{0} gone" — {0} the count sold or written off.</summary>
    public static readonly ResourceKey PillLeft = ResourceKey.For("device.capture.pill_left");

    /// <summary>"{0} again" — {0} the count typed more than once.</summary>
    public static readonly ResourceKey PillAgain = ResourceKey.For("device.capture.pill_again");

    /// <summary>"{0} twice" — {0} the count bought more than once.</summary>
    public static readonly ResourceKey PillTwice = ResourceKey.For("device.capture.pill_twice");

    // ---- the strip of links (one per thing worth dealing with) ----------------------

    /// <summary>"{0} {1}" — {0} the how-held label, {1} the count ("all held", "To Repairer 2").</summary>
    public static readonly ResourceKey HeldFrom = ResourceKey.For("device.capture.held_from");

    /// <summary>
    /// The link whose filter is the held state: "8 held (your property)". <c>held</c> on its own
    /// is the catalogue list's state filter, so this says <c>held_short</c>.
    /// </summary>
    public static readonly ResourceKey Held = ResourceKey.For("device.capture.held");
    /// <summary>
    /// Held and HeldShort are both kept. The key text "held_short" is how this link stays apart
    /// from the catalogue list's "held" filter, as described above.
    /// </summary>
    public static readonly ResourceKey HeldShort = ResourceKey.For("device.capture.held_short");

    /// <summary>
    /// Twice is the link text, while PillTwice above is the highlight with a count.
    /// </summary>
    public static readonly ResourceKey Twice = ResourceKey.For("device.capture.twice");

    /// <summary>A link that opens a sale's lines: "open selling · 14 Jan".</summary>
    public static readonly ResourceKey LinkOpen = ResourceKey.For("device.capture.link_open");

    /// <summary>A link that opens a catalogue list: "3 are still held · open".</summary>
    public static readonly ResourceKey LinkAgain = ResourceKey.For("device.capture.link_again");

    /// <summary>"Remove {0} twice" / "Remove {0}" — a .NET format: the count may be 1 or many.</summary>
    public static readonly ResourceKey LinkRemove = ResourceKey.For("device.capture.link_remove");

    // ---- the summary word "{0}" in "{0} · {1} done · {2} over" ----------------------

    /// <summary>"{0} to get" — {0} the count left, where "{0}&#9;&#9;{1} done" would read as an alignment.</summary>
    public static readonly ResourceKey SummaryCounts = ResourceKey.For("device.capture.summary_counts");
    /// <summary>
    /// SummaryCounts, SummaryHeld, SummaryLeft and SummaryTwice each fill the {0} slot of the
    /// summary line introduced above.
    /// </summary>
    public static readonly ResourceKey SummaryHeld = ResourceKey.For("device.capture.summary_held");
    public static readonly ResourceKey SummaryLeft = ResourceKey.For("device.capture.summary_left");
    public static readonly ResourceKey SummaryTwice = ResourceKey.For("device.capture.summary_twice");

    /// <summary>The word that means the lines are already put away — {2}, after the overs.</summary>
    public static readonly ResourceKey SummaryStay = ResourceKey.For("device.capture.summary_stay");

    /// <summary>The word before the lines the sale carries over.</summary>
    public static readonly ResourceKey SummaryOver = ResourceKey.For("device.capture.summary_over");

    // ---- what a Done on an empty page reports "{0} are already put away" -------------

    /// <summary>It has to say that was the outcome, and not that nothing was bought.</summary>
    public static readonly ResourceKey SummaryAll = ResourceKey.For("device.capture.summary_all");

    /// <summary>"Nothing bought yet" — the page has no handset on it at all.</summary>
    public static readonly ResourceKey SummaryNone = ResourceKey.For("device.capture.summary_none");

    /// <summary>"{0} put away · {1}" — the Cancel label while the page holds stocks.</summary>
    public static readonly ResourceKey PutNone = ResourceKey.For("device.capture.put_none");

    /// <summary>"{0} stocks put away · {1}" — {0} how many.</summary>
    public static readonly ResourceKey PutMany = ResourceKey.For("device.capture.put_many");

    /// <summary>"{0} stock put away · {1}" — {0} how many.</summary>
    public static readonly ResourceKey PutOne = ResourceKey.For("device.capture.put_one");

    /// <summary>
    /// Cancel is the bare label. PutNone, PutMany and PutOne stand in for it while the page holds
    /// stocks.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("device.capture.cancel");

    // ---- the keys under Done ("Esc cancel · Enter done") endpoint.cancel, "·" glue.

    public static readonly ResourceKey KeyEscape = ResourceKey.For("device.capture.key_escape");
    /// <summary>
    /// KeyEscape and KeyEnter are separate keys, so the hint under Done can be put together in
    /// either order.
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("device.capture.key_enter");

    // ---- problems that stop Done ----------------------------------------------------

    /// <summary>One nothing of the first three decides, so it is named instead.</summary>
    public static readonly ResourceKey NeedsDecision = ResourceKey.For("device.capture.needs_decision");

    /// <summary>{0} the lines "Line 2, line 3".</summary>
    public static readonly ResourceKey NeedsCodes = ResourceKey.For("device.capture.needs_codes");
    /// <summary>
    /// NeedsDevice is the Done-blocking message kept apart from NeedsCodes, which lists line
    /// numbers.
    /// </summary>
    public static readonly ResourceKey NeedsDevice = ResourceKey.For("device.capture.needs_device");

    // ---- notices --------------------------------------------------------------------

    /// <summary>By a sale, the next handset "TV 2", or "rows 2–4" when one product several lines.</summary>
    public static readonly ResourceKey NewLead = ResourceKey.For("device.capture.new_lead");

    /// <summary>After the lead: ", then — " and what the keys do.</summary>
    public static readonly ResourceKey NewRest = ResourceKey.For("device.capture.new_rest");

    /// <summary>
    /// UncheckedNote has no format arguments listed here.
    /// </summary>
    public static readonly ResourceKey UncheckedNote = ResourceKey.For("device.capture.unchecked_note");

    // ---- the fields of the form, and their notes ------------------------------------

    /// <summary>An IMEI must stay an IMEI — the note of a serial field the product exempted.</summary>
    public static readonly ResourceKey ImeiHint = ResourceKey.For("device.capture.imei_hint");

    /// <summary>A phone with a carrier code is usually that carrier's, locked.</summary>
    public static readonly ResourceKey KnownLocked = ResourceKey.For("device.capture.known_locked");

    /// <summary>A sale makes a naming a sale turns away by name; a Done filled in elsewhere is met there.</summary>
    public static readonly ResourceKey SoldFor = ResourceKey.For("device.capture.sold_for");

    /// <summary>A sale still on hand there — "{0} · sold"</summary>
    public static readonly ResourceKey SoldOn = ResourceKey.For("device.capture.sold_on");

    /// <summary>
    /// PriceHint, CostLabel and CostHint are the plain per-handset cost keys. Batch lines use
    /// CostBatchHint and CostPlaceholder instead.
    /// </summary>
    public static readonly ResourceKey PriceHint = ResourceKey.For("device.capture.price_hint");
    public static readonly ResourceKey CostLabel = ResourceKey.For("device.capture.cost_label");
    public static readonly ResourceKey CostHint = ResourceKey.For("device.capture.cost_hint");

    /// <summary>
    /// Under a batch line's cost field, whichever window it is typed in: the per-unit model does
    /// not exist before the stock is put away, so none over there opens the window that computes
    /// it after. A price window says it once over both.
    /// </summary>
    public static readonly ResourceKey CostBatchHint = ResourceKey.For("device.capture.cost_batch_hint");

    /// <summary>
    /// The cost cell of a goods line that is sold by a quantity, shown while the purchase is still
    /// on in the background: the field is the line's <c>DeviceCaptureViewModel.Batch</c>,
    /// and the line's own <c>CostLine</c> only wakes up when that is emptied.
    /// </summary>
    public static readonly ResourceKey CostPlaceholder = ResourceKey.For("device.capture.cost_placeholder");
    /// <summary>
    /// BatteryHint and PtaHint are notes under their fields and carry no format arguments that are
    /// shown.
    /// </summary>
    public static readonly ResourceKey BatteryHint = ResourceKey.For("device.capture.battery_hint");
    public static readonly ResourceKey PtaHint = ResourceKey.For("device.capture.pta_hint");

    /// <summary>
    /// Locks is the field label and LocksHint is its note. KnownLocked, above, is the separate
    /// carrier-code note.
    /// </summary>
    public static readonly ResourceKey CarrierHint = ResourceKey.For("device.capture.carrier_hint");
    public static readonly ResourceKey Locks = ResourceKey.For("device.capture.locks");
    public static readonly ResourceKey LocksHint = ResourceKey.For("device.capture.locks_hint");
    /// <summary>
    /// FaultsLabel and FaultsPlaceholder are kept apart because the placeholder disappears once
    /// text is typed, while the label stays.
    /// </summary>
    public static readonly ResourceKey FaultsLabel = ResourceKey.For("device.capture.faults_label");
    public static readonly ResourceKey FaultsPlaceholder = ResourceKey.For("device.capture.faults_placeholder");
    /// <summary>
    /// OwnCondition is the row's own choice, as against SameAsLine below, which stands in until a
    /// choice is made.
    /// </summary>
    public static readonly ResourceKey OwnCondition = ResourceKey.For("device.capture.own_condition");

    /// <summary>
    /// Under a goods row's condition field, standing in until one is chosen: the channel's default
    /// applies, so nothing has to be chosen to have one.
    /// </summary>
    public static readonly ResourceKey SameAsLine = ResourceKey.For("device.capture.same_as_line");

    /// <summary>A failing check names the field it is wrong at — the strip names all of them.</summary>
    public static readonly ResourceKey CheckFailed = ResourceKey.For("device.capture.check_failed");
}

/// <summary>
/// The devices window — <see cref="TalroVia.Application.Features.Devices.Conflicts.DeviceConflictsViewModel"/>
/// and <c>Windows/DeviceConflictsWindow.axaml</c>.
///
/// <para><b><see cref="EditionFeatureAttribute">Plan tier: Full.</see></b>
/// View-model strings are referenced only from features a Trial cannot reach.</para>
/// </summary>
[EditionFeature(Feature.TradeIn)]
public static class DeviceConflictStringKeys
{
    /// <summary>The window's <c>Name</c>. Literal, but a runtime of invariant strings is warned about and Trial CI builds with -warnaserror, so it must be keyed.</summary>
    public static readonly ResourceKey Name = ResourceKey.For("device.conflict.name");

    /// <summary>By a purchase — "Samsung A16: held", in the heading of one window. {0} the product.</summary>
    public static readonly ResourceKey TitleHeld = ResourceKey.For("device.conflict.title_held");
    /// <summary>"{0}: held by another sale" — the purchase's product.</summary>
    public static readonly ResourceKey TitleHeldOther = ResourceKey.For("device.conflict.title_held_other");

    /// <summary>By a purchase, for a handset that is no longer on hand — "{0}: not put away" — the purchase's product.</summary>
    public static readonly ResourceKey TitleLeft = ResourceKey.For("device.conflict.title_left");

    /// <summary>The first number of the strip — it is what the page came away with.</summary>
    public static readonly ResourceKey HeldLead = ResourceKey.For("device.conflict.held_lead");

    /// <summary>{0} the sale's reference, bought on {1}, the first number of the strip — a window that belongs to one sale.</summary>
    public static readonly ResourceKey HeldLeadOther = ResourceKey.For("device.conflict.held_lead_other");

    /// <summary>The segments of the strip after the lead.</summary>
    public static readonly ResourceKey HeldRest = ResourceKey.For("device.conflict.held_rest");
    /// <summary>
    /// HeldRestFrom is the variant of HeldRest for strip segments that name where a handset came
    /// from.
    /// </summary>
    public static readonly ResourceKey HeldRestFrom = ResourceKey.For("device.conflict.held_rest_from");

    /// <summary>For a customer — {0} the customer, {1} when the sale was bought.</summary>
    public static readonly ResourceKey SoldToFor = ResourceKey.For("device.conflict.sold_to_for");
    /// <summary>
    /// SoldTo is the variant of SoldToFor without the customer and date arguments.
    /// </summary>
    public static readonly ResourceKey SoldTo = ResourceKey.For("device.conflict.sold_to");

    /// <summary>
    /// This key text is "device.conflict.sold_for", separate from DeviceCaptureStringKeys.SoldFor
    /// ("device.capture.sold_for"). The same member name in two classes points at two different
    /// strings.
    /// </summary>
    public static readonly ResourceKey SoldFor = ResourceKey.For("device.conflict.sold_for");
    /// <summary>
    /// Sold and WrittenOff are the plain outcome words, used where no customer or supplier is
    /// named.
    /// </summary>
    public static readonly ResourceKey Sold = ResourceKey.For("device.conflict.sold");
    public static readonly ResourceKey WrittenOff = ResourceKey.For("device.conflict.written_off");

    /// <summary>For a supplier.</summary>
    public static readonly ResourceKey ReturnedToSupplier = ResourceKey.For("device.conflict.returned_to_supplier");

    /// <summary>
    /// LeftUnknown covers a handset that is gone with no recorded reason, and LeftRest is the text
    /// that follows it.
    /// </summary>
    public static readonly ResourceKey LeftUnknown = ResourceKey.For("device.conflict.left_unknown");
    public static readonly ResourceKey LeftRest = ResourceKey.For("device.conflict.left_rest");

    /// <summary>Under a purchase, for a handset that is no longer on hand.</summary>
    public static readonly ResourceKey Remove = ResourceKey.For("device.conflict.remove");
    /// <summary>Under a purchase, for a handset another sale is on.</summary>
    public static readonly ResourceKey Open = ResourceKey.For("device.conflict.open");
    /// <summary>
    /// Again is the link for a handset typed or bought more than once, next to Remove and Open
    /// above.
    /// </summary>
    public static readonly ResourceKey Again = ResourceKey.For("device.conflict.again");

    /// <summary>
    /// Footer is a single key under the window, with no format arguments listed.
    /// </summary>
    public static readonly ResourceKey Footer = ResourceKey.For("device.conflict.footer");

    /// <summary>Where the handset is when that is worth saying — "— with {0}" — {0} the supplier it went back to.</summary>
    public static readonly ResourceKey StateWithSupplier = ResourceKey.For("device.conflict.state_with_supplier");

    /// <summary>"Bought back from {0} on {1}" — the whole of a sentence.</summary>
    public static readonly ResourceKey StateReturnedToSupplier = ResourceKey.For("device.conflict.state_returned_to_supplier");
}

/// <summary>
/// A handset a customer came in with — <see cref="TalroVia.Application.Features.Devices.SalesStart.DeviceFromCustomerViewModel"/>
/// <c>Windows/DeviceFromCustomerWindow.axaml</c>, the <c>serials.line.*</c> reasons it names, and
/// the lines a blocked save puts under the button.
///
/// <para><b><see cref="EditionFeatureAttribute">Plan tier: Full.</see></b> The window is a
/// trade-in; a Trial never asks.</para>
/// </summary>
[EditionFeature(Feature.TradeIn)]
public static partial class DeviceFromCustomerStringKeys
{
    // ---- the saves' reasons ---------------------------------------------------------

    public static readonly ResourceKey LineRepeatedOnDevice = ResourceKey.For("serials.line.repeated-on-device");
    /// <summary>
    /// The reasons in this group use the "serials.line." prefix with hyphens, not the
    /// "device.customer." prefix with underscores used further down. The prefix comes from the
    /// reasons the save names, so the text must match those reasons character for character.
    /// </summary>
    public static readonly ResourceKey LineCodesOfTwoDevices = ResourceKey.For("serials.line.codes-of-two-devices");
    /// <summary>
    /// Each key string is the lookup identifier in the resource files. Renaming the C# field is
    /// harmless, but changing the quoted text breaks every translation that uses the old text.
    /// </summary>
    public static readonly ResourceKey LineSerialRequired = ResourceKey.For("serials.line.serial-required");
    public static readonly ResourceKey LineImeiRequired = ResourceKey.For("serials.line.imei-required");
    public static readonly ResourceKey LineLocksNotCleared = ResourceKey.For("serials.line.locks-not-cleared");

    // ---- the summary: "New device iPhone 12 Pro · 180,000" and its pieces -----------

    /// <summary>The word for a device nobody asked about — "New device …". {0} the line.</summary>
    public static readonly ResourceKey LineNew = ResourceKey.For("device.customer.line_new");

    /// <summary>"{0} is new" — about a line that is this handset.</summary>
    public static readonly ResourceKey LineThis = ResourceKey.For("device.customer.line_this");
    /// <summary>"{0} is not in stock" — a code nothing yet has. {0} is kept with <c>{0}</c> braces intentionally.</summary>
    public static readonly ResourceKey LineNewCode = ResourceKey.For("device.customer.line_new_code");
    /// <summary>"{0} is already held by another sale" — {0} the sale.</summary>
    public static readonly ResourceKey LineHeld = ResourceKey.For("device.customer.line_held");
    /// <summary>The phrase after a sale's "held by" / "sold to" / "sold on" — "another sale", "a customer", "a supplier".</summary>
    public static readonly ResourceKey LineOther = ResourceKey.For("device.customer.line_other");
    /// <summary>"{0}: this sale holds it already" — {0} the device.</summary>
    public static readonly ResourceKey LineRepeated = ResourceKey.For("device.customer.line_repeated");

    /// <summary>"{0}'s {1}" — the device named by its product.</summary>
    public static readonly ResourceKey DeviceNamed = ResourceKey.For("device.customer.device_named");
    /// <summary>"{0} · {1}" — the device left to its own codes ("{1} of {0}"), for a case with no model.</summary>
    public static readonly ResourceKey DeviceCoded = ResourceKey.For("device.customer.device_coded");

    // ---- the strip ------------------------------------------------------------------

    public static readonly ResourceKey PillTwoDevices = ResourceKey.For("device.customer.pill_two_devices");
    /// <summary>
    /// PillTwoDevices is the short highlight, while TwoDevices is the longer strip text for the
    /// same clash.
    /// </summary>
    public static readonly ResourceKey TwoDevices = ResourceKey.For("device.customer.two_devices");
    /// <summary>
    /// PriceNote sits in the strip group, not with the missing-field keys below.
    /// </summary>
    public static readonly ResourceKey PriceNote = ResourceKey.For("device.customer.price_note");

    // ---- what a line needs and lacks ------------------------------------------------

    public static readonly ResourceKey MissingSerial = ResourceKey.For("device.customer.missing_serial");
    /// <summary>
    /// MissingSerial and MissingImei are separate keys so a line lacking both can name each one.
    /// </summary>
    public static readonly ResourceKey MissingImei = ResourceKey.For("device.customer.missing_imei");

    /// <summary>"Still {0} to clear" — {0} the locks that have none yet.</summary>
    public static readonly ResourceKey MissingLocks = ResourceKey.For("device.customer.missing_locks");

    /// <summary>"{0}: {1}" — the locked handset's case, over its lock chips.</summary>
    public static readonly ResourceKey LocksHeader = ResourceKey.For("device.customer.locks_header");
    /// <summary>
    /// WhatItIs has no format arguments listed here.
    /// </summary>
    public static readonly ResourceKey WhatItIs = ResourceKey.For("device.customer.what_it_is");
}
