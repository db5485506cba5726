using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every operator-facing string on the Promotions screen — the
/// list, the flow's three steps (Details, Products, Review), its
/// chips and its dialog.
/// </summary>
[EditionFeature(Feature.Promotions)]
public static class PromotionsStringKeys
{
    /// <summary>The page lead.</summary>
    public static readonly ResourceKey Lead = ResourceKey.For("promotions.lead");

    /// <summary>
    /// The key is "promotions.new" with no ".button" suffix, unlike the field name. Lookups use the
    /// string.
    /// </summary>
    public static readonly ResourceKey NewButton = ResourceKey.For("promotions.new");

    // ── The list ────────────────────────────────────────────────────
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("promotions.search.placeholder");
    /// <summary>
    /// SearchName is the search box's accessible name, kept apart from its placeholder text.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("promotions.search.name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("promotions.search.clear");
    public static readonly ResourceKey FilterStatus = ResourceKey.For("promotions.filter.status");
    /// <summary>
    /// StatusAll is the filter's no-filter entry. The five statuses after it each name one state.
    /// </summary>
    public static readonly ResourceKey StatusAll = ResourceKey.For("promotions.status.all");
    public static readonly ResourceKey StatusRunning = ResourceKey.For("promotions.status.running");
    public static readonly ResourceKey StatusScheduled = ResourceKey.For("promotions.status.scheduled");
    public static readonly ResourceKey StatusDraft = ResourceKey.For("promotions.status.draft");
    public static readonly ResourceKey StatusEnded = ResourceKey.For("promotions.status.ended");
    public static readonly ResourceKey StatusStopped = ResourceKey.For("promotions.status.stopped");
    /// <summary>
    /// StatusNoMatches is the only key in this class with the "no_matches" suffix under "status".
    /// Other groups use their own no-match keys.
    /// </summary>
    public static readonly ResourceKey StatusNoMatches = ResourceKey.For("promotions.status.no_matches");

    /// <summary>
    /// "Clear the status" — names the filter's X; the select's
    /// accessible name already says it is the status, so this names
    /// only what the button does.
    /// </summary>
    public static readonly ResourceKey StatusClear = ResourceKey.For("promotions.status.clear");
    /// <summary>
    /// Column headers for the list. ColumnProducts is separate from the ProductsCount chip.
    /// </summary>
    public static readonly ResourceKey ColumnName = ResourceKey.For("promotions.column.name");
    public static readonly ResourceKey ColumnDiscount = ResourceKey.For("promotions.column.discount");
    public static readonly ResourceKey ColumnDates = ResourceKey.For("promotions.column.dates");
    public static readonly ResourceKey ColumnProducts = ResourceKey.For("promotions.column.products");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("promotions.column.status");

    /// <summary>
    /// The discount chip for a percentage discount.
    /// </summary>
    public static readonly ResourceKey DiscountPercent = ResourceKey.For("promotions.discount.percent");

    /// <summary>
    /// The discount chip for a fixed-amount discount.
    /// </summary>
    public static readonly ResourceKey DiscountAmount = ResourceKey.For("promotions.discount.amount");

    /// <summary>
    /// The dates chip — "{0} to {1}".
    /// </summary>
    public static readonly ResourceKey Dates = ResourceKey.For("promotions.dates");

    /// <summary>The products chip — "{0} products".</summary>
    public static readonly ResourceKey ProductsCount = ResourceKey.For("promotions.products.count");

    /// <summary>The list footer — "{0} of {1} shown".</summary>
    public static readonly ResourceKey Footer = ResourceKey.For("promotions.footer");
    /// <summary>
    /// Empty and EmptyFiltered are separate, so a list with nothing in it and a filter that matches
    /// nothing show different text.
    /// </summary>
    public static readonly ResourceKey Empty = ResourceKey.For("promotions.empty");
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("promotions.empty.filtered");
    /// <summary>
    /// Failed and Refused are two different outcomes, and each has its own message.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("promotions.failed");
    public static readonly ResourceKey Refused = ResourceKey.For("promotions.refused");

    // ── The flow ────────────────────────────────────────────────────
    /// <summary>Step 1 — Details.</summary>
    public static readonly ResourceKey StepDetails = ResourceKey.For("promotions.step.details");

    /// <summary>Step 2 — Products.</summary>
    public static readonly ResourceKey StepProducts = ResourceKey.For("promotions.step.products");

    /// <summary>Step 3 — Review.</summary>
    public static readonly ResourceKey StepReview = ResourceKey.For("promotions.step.review");

    /// <summary>The button past Details.</summary>
    public static readonly ResourceKey NextProducts = ResourceKey.For("promotions.next.products");

    /// <summary>The button past Products.</summary>
    public static readonly ResourceKey NextReview = ResourceKey.For("promotions.next.review");

    /// <summary>
    /// The flow's heading for a new promotion.
    /// </summary>
    public static readonly ResourceKey FlowTitleNew = ResourceKey.For("promotions.flow.title.new");

    /// <summary>
    /// The flow's heading for a draft being edited.
    /// </summary>
    public static readonly ResourceKey FlowTitleEdit = ResourceKey.For("promotions.flow.title.edit");

    /// <summary>
    /// "Leave without saving" — the navigate-away guard's choice.
    /// </summary>
    public static readonly ResourceKey LeaveFlow = ResourceKey.For("promotions.flow.leave");

    /// <summary>The leave choice's accessible name.</summary>
    public static readonly ResourceKey LeaveFlowName = ResourceKey.For("promotions.flow.leave.name");

    // ── Step 1: Details ─────────────────────────────────────────────
    /// <summary>The Details step's own heading.</summary>
    public static readonly ResourceKey DetailsHeading = ResourceKey.For("promotions.details.heading");
    /// <summary>
    /// Each field has a label, a hint and its own validation messages, all under the
    /// "promotions.field" prefix.
    /// </summary>
    public static readonly ResourceKey FieldName = ResourceKey.For("promotions.field.name");
    public static readonly ResourceKey NameHint = ResourceKey.For("promotions.field.name.hint");
    public static readonly ResourceKey NameRequired = ResourceKey.For("promotions.field.name.required");
    public static readonly ResourceKey NameTooLong = ResourceKey.For("promotions.field.name.too_long");
    /// <summary>
    /// KindPercent and KindAmount choose between the paired percent and amount keys that follow.
    /// Each kind has its own label and hint.
    /// </summary>
    public static readonly ResourceKey FieldKind = ResourceKey.For("promotions.field.kind");
    public static readonly ResourceKey KindPercent = ResourceKey.For("promotions.kind.percent");
    public static readonly ResourceKey KindAmount = ResourceKey.For("promotions.kind.amount");
    public static readonly ResourceKey FieldValuePercent = ResourceKey.For("promotions.field.value.percent");
    public static readonly ResourceKey FieldValueAmount = ResourceKey.For("promotions.field.value.amount");
    public static readonly ResourceKey ValueHintPercent = ResourceKey.For("promotions.field.value.hint.percent");
    public static readonly ResourceKey ValueHintAmount = ResourceKey.For("promotions.field.value.hint.amount");
    /// <summary>
    /// ValueRequired and ValueOutOfRange are separate validation messages for the value field.
    /// </summary>
    public static readonly ResourceKey ValueRequired = ResourceKey.For("promotions.field.value.required");
    public static readonly ResourceKey ValueOutOfRange = ResourceKey.For("promotions.field.value.out_of_range");
    public static readonly ResourceKey AmountOutOfRange = ResourceKey.For("promotions.field.value.amount_out_of_range");
    /// <summary>
    /// FieldStarts and DatesHint are the Details keys that cover the dates.
    /// </summary>
    public static readonly ResourceKey FieldStarts = ResourceKey.For("promotions.field.starts");
    public static readonly ResourceKey DatesHint = ResourceKey.For("promotions.field.dates.hint");
    public static readonly ResourceKey FieldDescription = ResourceKey.For("promotions.field.description");
    public static readonly ResourceKey DescriptionHint = ResourceKey.For("promotions.field.description.hint");

    /// <summary>Beside a field that cannot change ("locked").</summary>
    public static readonly ResourceKey LockedNote = ResourceKey.For("promotions.locked");
    /// <summary>
    /// The reason keys explain why the Details fields are locked. Each matches the LockedNote above
    /// it.
    /// </summary>
    public static readonly ResourceKey ReasonName = ResourceKey.For("promotions.reason.name");
    public static readonly ResourceKey ReasonValue = ResourceKey.For("promotions.reason.value");
    public static readonly ResourceKey ReasonDates = ResourceKey.For("promotions.reason.dates");

    // ── Step 2: Products ────────────────────────────────────────────
    public static readonly ResourceKey FindHeading = ResourceKey.For("promotions.find.heading");
    /// <summary>
    /// FindPlaceholder and FindName are the product search's placeholder and accessible name.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("promotions.find.placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("promotions.find.name");
    /// <summary>
    /// Each of these filters has a matching "any" entry below it that means no filter.
    /// </summary>
    public static readonly ResourceKey FilterCategory = ResourceKey.For("promotions.filter.category");
    public static readonly ResourceKey FilterBrand = ResourceKey.For("promotions.filter.brand");
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("promotions.filter.supplier");

    /// <summary>The select's first entry — no category filter.</summary>
    public static readonly ResourceKey AnyCategory = ResourceKey.For("promotions.filter.category.any");

    /// <summary>The select's first entry — no brand filter.</summary>
    public static readonly ResourceKey AnyBrand = ResourceKey.For("promotions.filter.brand.any");

    /// <summary>The select's first entry — no supplier filter.</summary>
    public static readonly ResourceKey AnySupplier = ResourceKey.For("promotions.filter.supplier.any");

    /// <summary>The scanner's text filter (name and code).</summary>
    public static readonly ResourceKey FilterSearch = ResourceKey.For("promotions.filter.search");

    /// <summary>The scanner's filters match nothing — distinct from no products.</summary>
    public static readonly ResourceKey FilterNoMatches = ResourceKey.For("promotions.filter.no_matches");

    /// <summary>"Clear filters" — the scanner's one action for its own filters.</summary>
    public static readonly ResourceKey FilterClear = ResourceKey.For("promotions.filter.clear");
    /// <summary>
    /// FilterCondition pairs with AnyCondition, which is its first entry.
    /// </summary>
    public static readonly ResourceKey FilterCondition = ResourceKey.For("promotions.filter.condition");

    /// <summary>The condition select's first entry — no condition filter.</summary>
    public static readonly ResourceKey AnyCondition = ResourceKey.For("promotions.filter.condition.any");
    /// <summary>
    /// FilterVariant pairs with AnyVariant. Individual options use VariantOptionName.
    /// </summary>
    public static readonly ResourceKey FilterVariant = ResourceKey.For("promotions.filter.variant");

    /// <summary>The variant select's first entry — no variant filter.</summary>
    public static readonly ResourceKey AnyVariant = ResourceKey.For("promotions.filter.variant.any");

    /// <summary>A variant-option entry — "{0}: {1}" (Colour: White).</summary>
    public static readonly ResourceKey VariantOptionName = ResourceKey.For("promotions.filter.variant.option");
    /// <summary>
    /// FilterLocation pairs with AnyLocation.
    /// </summary>
    public static readonly ResourceKey FilterLocation = ResourceKey.For("promotions.filter.location");

    /// <summary>The location select's first entry — no location filter.</summary>
    public static readonly ResourceKey AnyLocation = ResourceKey.For("promotions.filter.location.any");
    /// <summary>
    /// FilterStock offers three entries: StockAny, StockIn and StockOut.
    /// </summary>
    public static readonly ResourceKey FilterStock = ResourceKey.For("promotions.filter.stock");

    /// <summary>The stock filter's first entry — no stock filter.</summary>
    public static readonly ResourceKey StockAny = ResourceKey.For("promotions.filter.stock.any");

    /// <summary>Stock-filter option — at least one.</summary>
    public static readonly ResourceKey StockIn = ResourceKey.For("promotions.filter.stock.in");

    /// <summary>Stock-filter option — nothing left.</summary>
    public static readonly ResourceKey StockOut = ResourceKey.For("promotions.filter.stock.out");

    /// <summary>The hide-covered toggle's label.</summary>
    public static readonly ResourceKey HideCovered = ResourceKey.For("promotions.filter.hide_covered");

    /// <summary>
    /// ColumnStock and ColumnStockAt are two separate stock columns, each with its own key.
    /// </summary>
    public static readonly ResourceKey ConditionsNote = ResourceKey.For("promotions.products.conditions_note");
    public static readonly ResourceKey ColumnStock = ResourceKey.For("promotions.column.stock");
    public static readonly ResourceKey ColumnStockAt = ResourceKey.For("promotions.column.stock_at");

    /// <summary>Review's conditions row.</summary>
    public static readonly ResourceKey ReviewConditions = ResourceKey.For("promotions.review.conditions");

    /// <summary>
    /// The conditions keys come in three forms: ReviewConditions on Review, and DetailConditions
    /// with DetailConditionsValue on the detail page.
    /// </summary>
    public static readonly ResourceKey DetailConditions = ResourceKey.For("promotions.detail.conditions");

    /// <summary>
    /// DetailConditionsValue holds the value next to the DetailConditions label.
    /// </summary>
    public static readonly ResourceKey DetailConditionsValue = ResourceKey.For("promotions.detail.conditions_value");
    /// <summary>
    /// Column headers for the Products step's table.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("promotions.column.product");
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("promotions.column.price");
    public static readonly ResourceKey ColumnNotes = ResourceKey.For("promotions.column.notes");
    public static readonly ResourceKey ColumnPick = ResourceKey.For("promotions.column.pick");

    /// <summary>
    /// "Select {0}" — a row's checkbox name.
    /// </summary>
    public static readonly ResourceKey PickName = ResourceKey.For("promotions.pick.name");

    /// <summary>The cell's verdict — "{0} → {1}" (£10.00 → £8.50).</summary>
    public static readonly ResourceKey PriceChange = ResourceKey.For("promotions.price.change");

    /// <summary>
    /// The cell's verdict at the price a customer pays.
    /// </summary>
    public static readonly ResourceKey PriceAtSale = ResourceKey.For("promotions.price.at_sale");

    /// <summary>The cell's verdict — "{0} (at minimum)" (£7.50 (at minimum)).</summary>
    public static readonly ResourceKey HeldAtMinimum = ResourceKey.For("promotions.held");

    /// <summary>"held in {0}" — the operator meets an occupied row.</summary>
    public static readonly ResourceKey ConflictIn = ResourceKey.For("promotions.conflict.in");
    /// <summary>
    /// FoundCount sits next to the add-all dialog keys that follow it.
    /// </summary>
    public static readonly ResourceKey FoundCount = ResourceKey.For("promotions.found");

    /// <summary>"Add all {0}".</summary>
    public static readonly ResourceKey AddAllTitle = ResourceKey.For("promotions.add_all.title");

    /// <summary>
    /// AddAllConsequence is the add-all dialog's body text, between its title and its buttons.
    /// </summary>
    public static readonly ResourceKey AddAllConsequence = ResourceKey.For("promotions.add_all.consequence");

    /// <summary>"Add {0}" — the action names its consequence.</summary>
    public static readonly ResourceKey AddAllConfirm = ResourceKey.For("promotions.add_all.confirm");
    /// <summary>
    /// The cancel key is kept apart from AddAllConfirm.
    /// </summary>
    public static readonly ResourceKey AddAllCancel = ResourceKey.For("promotions.add_all.cancel");
    /// <summary>
    /// NoneFound is separate from ScanNotFound, which covers a barcode that matches no product.
    /// </summary>
    public static readonly ResourceKey NoneFound = ResourceKey.For("promotions.none_found");

    /// <summary>
    /// A barcode that matches no product.
    /// </summary>
    public static readonly ResourceKey ScanNotFound = ResourceKey.For("promotions.scan.not_found");
    /// <summary>
    /// The held list's keys include both HeldEmpty and HeldNoMatches, so an empty list and a search
    /// with no results read differently.
    /// </summary>
    public static readonly ResourceKey HeldHeading = ResourceKey.For("promotions.held.heading");
    public static readonly ResourceKey HeldSearchPlaceholder = ResourceKey.For("promotions.held.search.placeholder");
    public static readonly ResourceKey HeldSearchName = ResourceKey.For("promotions.held.search.name");
    public static readonly ResourceKey HeldEmpty = ResourceKey.For("promotions.held.empty");
    public static readonly ResourceKey HeldNoMatches = ResourceKey.For("promotions.held.no_matches");
    /// <summary>
    /// Remove is the visible text. RemoveName below is the accessible name.
    /// </summary>
    public static readonly ResourceKey Remove = ResourceKey.For("promotions.remove");

    /// <summary>"Remove {0}" — the row's accessible name.</summary>
    public static readonly ResourceKey RemoveName = ResourceKey.For("promotions.remove.name");

    /// <summary>
    /// The count has passed the plan limit — said as a toast on the
    /// attempt, not in a permanent banner.
    /// </summary>
    public static readonly ResourceKey TooManyToast = ResourceKey.For("promotions.too_many");
    /// <summary>
    /// ProductsNote comes last among the Products step keys.
    /// </summary>
    public static readonly ResourceKey ProductsNote = ResourceKey.For("promotions.products.note");

    // ── Step 3: Review ──────────────────────────────────────────────
    public static readonly ResourceKey ReviewHeading = ResourceKey.For("promotions.review.heading");

    /// <summary>The review's plain account of the promotion.</summary>
    public static readonly ResourceKey ReviewSummary = ResourceKey.For("promotions.review.summary");

    /// <summary>
    /// Held lines are listed and their total shown.
    /// </summary>
    public static readonly ResourceKey ReviewHeld = ResourceKey.For("promotions.review.held");
    /// <summary>
    /// ReviewNoProducts is shown on Review. ReasonNoProducts and VerdictNoProducts are separate
    /// keys for the same condition.
    /// </summary>
    public static readonly ResourceKey ReviewNoProducts = ResourceKey.For("promotions.review.no_products");
    /// <summary>
    /// The conflict keys cover the heading, each line, an overflow line and a note.
    /// </summary>
    public static readonly ResourceKey ConflictsHeading = ResourceKey.For("promotions.review.conflicts");
    public static readonly ResourceKey ConflictLine = ResourceKey.For("promotions.review.conflict.line");
    public static readonly ResourceKey ConflictMore = ResourceKey.For("promotions.review.conflict.more");
    public static readonly ResourceKey ConflictsNote = ResourceKey.For("promotions.review.conflicts.note");
    /// <summary>
    /// SaveDraft, Activate and SaveChanges are the Review actions.
    /// </summary>
    public static readonly ResourceKey SaveDraft = ResourceKey.For("promotions.save.draft");
    public static readonly ResourceKey Activate = ResourceKey.For("promotions.save.activate");

    /// <summary>Saving changes to a draft.</summary>
    public static readonly ResourceKey SaveChanges = ResourceKey.For("promotions.save.changes");
    /// <summary>
    /// These reason keys explain why a Review action is unavailable.
    /// </summary>
    public static readonly ResourceKey ReasonNoProducts = ResourceKey.For("promotions.reason.no_products");
    public static readonly ResourceKey ReasonConflicts = ResourceKey.For("promotions.reason.conflicts");
    /// <summary>
    /// Toast keys for the results of a save or a stop.
    /// </summary>
    public static readonly ResourceKey ToastDraft = ResourceKey.For("promotions.toast.draft");
    public static readonly ResourceKey ToastActivated = ResourceKey.For("promotions.toast.activated");
    public static readonly ResourceKey ToastChanged = ResourceKey.For("promotions.toast.changed");
    public static readonly ResourceKey ToastStopped = ResourceKey.For("promotions.toast.stopped");
    public static readonly ResourceKey ToastNoChange = ResourceKey.For("promotions.toast.no_change");
    public static readonly ResourceKey ToastConflicts = ResourceKey.For("promotions.toast.conflicts");
    /// <summary>
    /// The verdict keys are refusals. Each one names a separate cause.
    /// </summary>
    public static readonly ResourceKey VerdictNotFound = ResourceKey.For("promotions.verdict.not_found");
    public static readonly ResourceKey VerdictStopped = ResourceKey.For("promotions.verdict.stopped");
    public static readonly ResourceKey VerdictNotDraft = ResourceKey.For("promotions.verdict.not_draft");
    public static readonly ResourceKey VerdictEnded = ResourceKey.For("promotions.verdict.ended");
    public static readonly ResourceKey VerdictLocked = ResourceKey.For("promotions.verdict.locked");
    public static readonly ResourceKey VerdictCannotStop = ResourceKey.For("promotions.verdict.cannot_stop");
    public static readonly ResourceKey VerdictDiscount = ResourceKey.For("promotions.verdict.discount");
    public static readonly ResourceKey VerdictDates = ResourceKey.For("promotions.verdict.dates");
    public static readonly ResourceKey VerdictNoProducts = ResourceKey.For("promotions.verdict.no_products");
    public static readonly ResourceKey VerdictName = ResourceKey.For("promotions.verdict.name");

    // ── The detail page ─────────────────────────────────────────────
    public static readonly ResourceKey DetailBack = ResourceKey.For("promotions.detail.back");
    /// <summary>
    /// The detail page's actions, followed by its fact labels.
    /// </summary>
    public static readonly ResourceKey DetailEdit = ResourceKey.For("promotions.detail.edit");
    public static readonly ResourceKey DetailStop = ResourceKey.For("promotions.detail.stop");
    public static readonly ResourceKey DetailDuplicate = ResourceKey.For("promotions.detail.duplicate");
    public static readonly ResourceKey DetailPrintLabels = ResourceKey.For("promotions.detail.print_labels");
    public static readonly ResourceKey DetailDiscount = ResourceKey.For("promotions.detail.discount");
    public static readonly ResourceKey DetailDates = ResourceKey.For("promotions.detail.dates");
    public static readonly ResourceKey DetailStatus = ResourceKey.For("promotions.detail.status");

    /// <summary>Detail stat — sold.</summary>
    public static readonly ResourceKey DetailSold = ResourceKey.For("promotions.detail.sold");

    /// <summary>Detail stat — nothing sold.</summary>
    public static readonly ResourceKey DetailNotSold = ResourceKey.For("promotions.detail.not_sold");

    /// <summary>The products list's header on the detail page.</summary>
    public static readonly ResourceKey DetailProducts = ResourceKey.For("promotions.detail.products");

    /// <summary>
    /// DetailGone is the last of the detail page keys.
    /// </summary>
    public static readonly ResourceKey DetailGone = ResourceKey.For("promotions.detail.gone");

    // ── Dialogs ─────────────────────────────────────────────────────
    /// <summary>The stop dialog's title.</summary>
    public static readonly ResourceKey StopTitle = ResourceKey.For("promotions.stop.title");

    /// <summary>The stop dialog's consequence line.</summary>
    public static readonly ResourceKey StopConsequence = ResourceKey.For("promotions.stop.consequence");
    /// <summary>
    /// The stop dialog's buttons, kept apart from its title and consequence line.
    /// </summary>
    public static readonly ResourceKey StopConfirm = ResourceKey.For("promotions.stop.confirm");
    public static readonly ResourceKey StopCancel = ResourceKey.For("promotions.stop.cancel");

    /// <summary>"{0} (copy)" — the duplicate's starting name.</summary>
    public static readonly ResourceKey DuplicateName = ResourceKey.For("promotions.duplicate.name");
    /// <summary>
    /// DialogName is the last key in this class.
    /// </summary>
    public static readonly ResourceKey DialogName = ResourceKey.For("promotions.dialog.name");
}
