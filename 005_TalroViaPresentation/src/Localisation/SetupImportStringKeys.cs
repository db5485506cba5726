/*
 * Holds one static readonly ResourceKey for each piece of text on the import, export and history
 * tabs, each built by ResourceKey.For from a dotted string under setup.import. The fields follow
 * the order a user walks the screen: tabs and subtitles, the landing page, the wizard steps, the
 * import outcome, the two export steps, history, window search entries and the shop's field names.
 * Static initialisers run once, when the class is first touched, so every reader shares the same
 * key instances. A field's name and its key string are set separately, so renaming a field leaves
 * the key string unchanged.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every string the Setup &gt; Import and export screen shows, named once.
/// </summary>
public static class SetupImportStringKeys
{
    // ── Tab labels and screen wrappers ──────────────────────────────────────
    public static readonly ResourceKey TabImport = ResourceKey.For("setup.import.tab.import");
    /// <summary>
    /// Tab keys follow the setup.import.tab.&lt;tab&gt; pattern. TabsName uses the plural tabs
    /// segment, so it is a separate key and not a fourth tab.
    /// </summary>
    public static readonly ResourceKey TabExport = ResourceKey.For("setup.import.tab.export");
    public static readonly ResourceKey TabHistory = ResourceKey.For("setup.import.tab.history");
    public static readonly ResourceKey TabsName = ResourceKey.For("setup.import.tabs.name");

    /// <summary>
    /// There are two subtitle keys, last_import and default. Nothing in this class chooses between
    /// them; whoever reads the keys makes that choice.
    /// </summary>
    public static readonly ResourceKey SubtitleLastImport =
        ResourceKey.For("setup.import.subtitle.last_import");
    public static readonly ResourceKey SubtitleDefault =
        ResourceKey.For("setup.import.subtitle.default");

    // ── Landing (import tab, before the file is chosen) ─────────────────────
    public static readonly ResourceKey LandingHeading =
        ResourceKey.For("setup.import.landing.heading");
    /// <summary>
    /// ListsName is declared in the landing block, but its key has no landing segment
    /// (setup.import.lists.name). Copy key strings exactly rather than building them from the
    /// section heading.
    /// </summary>
    public static readonly ResourceKey ListsName = ResourceKey.For("setup.import.lists.name");
    /// <summary>
    /// Each list kind has its own tile .line key: products, customers and suppliers. A new list
    /// kind needs a tile line here as well as entries in the List, Preview headline and Done
    /// headline groups below, which use the same three-way split.
    /// </summary>
    public static readonly ResourceKey TileProductsLine =
        ResourceKey.For("setup.import.tile.products.line");
    public static readonly ResourceKey TileCustomersLine =
        ResourceKey.For("setup.import.tile.customers.line");
    public static readonly ResourceKey TileSuppliersLine =
        ResourceKey.For("setup.import.tile.suppliers.line");
    /// <summary>
    /// TileMatched has no list-kind segment, so all three tiles share this one key.
    /// </summary>
    public static readonly ResourceKey TileMatched = ResourceKey.For("setup.import.tile.matched");

    /// <summary>
    /// The three landing keys cover the template, choose and prompt wording for the landing page.
    /// </summary>
    public static readonly ResourceKey LandingTemplate = ResourceKey.For("setup.import.landing.template");
    public static readonly ResourceKey LandingChoose = ResourceKey.For("setup.import.landing.choose");
    public static readonly ResourceKey LandingPrompt = ResourceKey.For("setup.import.landing.prompt");

    /// <summary>
    /// After the heading, the good. keys come in lead/text pairs for adds, all and csv. Each half
    /// is its own key, so add or remove a pair as a whole.
    /// </summary>
    public static readonly ResourceKey GoodHeading = ResourceKey.For("setup.import.good.heading");
    public static readonly ResourceKey GoodAddsLead = ResourceKey.For("setup.import.good.adds_lead");
    public static readonly ResourceKey GoodAddsText = ResourceKey.For("setup.import.good.adds_text");
    public static readonly ResourceKey GoodAllLead = ResourceKey.For("setup.import.good.all_lead");
    public static readonly ResourceKey GoodAllText = ResourceKey.For("setup.import.good.all_text");
    public static readonly ResourceKey GoodCsvLead = ResourceKey.For("setup.import.good.csv_lead");
    public static readonly ResourceKey GoodCsvText = ResourceKey.For("setup.import.good.csv_text");

    /// <summary>
    /// The template action has three outcome keys: saved, failed and refused. This lets a refusal
    /// be reported apart from a failure.
    /// </summary>
    public static readonly ResourceKey TemplateSaved =
        ResourceKey.For("setup.import.template.saved");
    public static readonly ResourceKey TemplateFailed =
        ResourceKey.For("setup.import.template.failed");
    public static readonly ResourceKey TemplateRefused =
        ResourceKey.For("setup.import.template.refused");

    // ── Wizard steps ────────────────────────────────────────────────────────
    public static readonly ResourceKey StepChoose = ResourceKey.For("setup.import.step.choose");
    /// <summary>
    /// The step keys name the four wizard stages in order: choose, match, check and import.
    /// </summary>
    public static readonly ResourceKey StepMatch = ResourceKey.For("setup.import.step.match");
    public static readonly ResourceKey StepCheck = ResourceKey.For("setup.import.step.check");
    public static readonly ResourceKey StepImport = ResourceKey.For("setup.import.step.import");

    /// <summary>
    /// The next_ button captions name match, check, review and import. StepChoose has no next_ key,
    /// and next_review has no matching step key.
    /// </summary>
    public static readonly ResourceKey NextMatch = ResourceKey.For("setup.import.step.next_match");
    public static readonly ResourceKey NextCheck = ResourceKey.For("setup.import.step.next_check");
    public static readonly ResourceKey NextReview = ResourceKey.For("setup.import.step.next_review");
    public static readonly ResourceKey NextImport = ResourceKey.For("setup.import.step.next_import");

    /// <summary>
    /// The wizard keys hold the title, the leave action and a separate leave_name entry.
    /// </summary>
    public static readonly ResourceKey WizardTitle = ResourceKey.For("setup.import.wizard.title");
    public static readonly ResourceKey WizardLeave = ResourceKey.For("setup.import.wizard.leave");
    public static readonly ResourceKey WizardLeaveName = ResourceKey.For("setup.import.wizard.leave_name");
    /// <summary>
    /// products_moved and its _link counterpart sit directly under setup.import, with no section
    /// segment.
    /// </summary>
    public static readonly ResourceKey ProductsMoved = ResourceKey.For("setup.import.products_moved");
    public static readonly ResourceKey ProductsMovedLink = ResourceKey.For("setup.import.products_moved_link");

    // ── Step 1 — the chosen file ────────────────────────────────────────────
    public static readonly ResourceKey FileHeading = ResourceKey.For("setup.import.file.heading");
    /// <summary>
    /// These file. keys describe the chosen file during step one. FileNone is the wording for the
    /// case where no file is chosen.
    /// </summary>
    public static readonly ResourceKey FileSummary = ResourceKey.For("setup.import.file.summary");
    public static readonly ResourceKey FileAside = ResourceKey.For("setup.import.file.aside");
    public static readonly ResourceKey FileFirst = ResourceKey.For("setup.import.file.first");
    public static readonly ResourceKey FileHeaderNote = ResourceKey.For("setup.import.file.header_note");
    public static readonly ResourceKey FileAnother = ResourceKey.For("setup.import.file.another");
    public static readonly ResourceKey FileNone = ResourceKey.For("setup.import.file.none");

    /// <summary>
    /// Each reason a file can be refused at step one has its own key: excel, type, unreadable,
    /// empty and nothing.
    /// </summary>
    public static readonly ResourceKey RefuseHeading = ResourceKey.For("setup.import.refuse.heading");
    public static readonly ResourceKey RefuseExcel = ResourceKey.For("setup.import.refuse.excel");
    public static readonly ResourceKey RefuseType = ResourceKey.For("setup.import.refuse.type");
    public static readonly ResourceKey RefuseUnreadable = ResourceKey.For("setup.import.refuse.unreadable");
    public static readonly ResourceKey RefuseEmpty = ResourceKey.For("setup.import.refuse.empty");
    public static readonly ResourceKey RefuseNothing = ResourceKey.For("setup.import.refuse.nothing");

    /// <summary>
    /// This field is declared in the step-one block, but its key is under setup.import.match., next
    /// to the step-two keys.
    /// </summary>
    public static readonly ResourceKey MatchColumnDefault =
        ResourceKey.For("setup.import.match.column_default");

    // ── Step 2 — matching the columns ───────────────────────────────────────
    public static readonly ResourceKey MatchIntro = ResourceKey.For("setup.import.match.intro");
    /// <summary>
    /// The three col_ keys head the matching table's columns: field, yours and status.
    /// </summary>
    public static readonly ResourceKey MatchColField = ResourceKey.For("setup.import.match.col_field");
    public static readonly ResourceKey MatchColYours = ResourceKey.For("setup.import.match.col_yours");
    public static readonly ResourceKey MatchColStatus = ResourceKey.For("setup.import.match.col_status");
    /// <summary>
    /// not_imported through key_note are separate entries for step two's per-field wording.
    /// Removing one does not affect the others.
    /// </summary>
    public static readonly ResourceKey MatchNotImported = ResourceKey.For("setup.import.match.not_imported");
    public static readonly ResourceKey MatchMatched = ResourceKey.For("setup.import.match.matched");
    public static readonly ResourceKey MatchChosen = ResourceKey.For("setup.import.match.chosen");
    public static readonly ResourceKey MatchNeeded = ResourceKey.For("setup.import.match.needed");
    public static readonly ResourceKey MatchMissing = ResourceKey.For("setup.import.match.missing");
    public static readonly ResourceKey MatchPick = ResourceKey.For("setup.import.match.pick");
    public static readonly ResourceKey MatchReason = ResourceKey.For("setup.import.match.reason");
    public static readonly ResourceKey MatchKeyNote = ResourceKey.For("setup.import.match.key_note");
    public static readonly ResourceKey MatchFieldsName = ResourceKey.For("setup.import.match.fields_name");

    // ── Step 3 — checking the file ──────────────────────────────────────────
    public static readonly ResourceKey CheckRunning = ResourceKey.For("setup.import.check.running");
    /// <summary>
    /// Waiting while the file is checked uses two keys: a short running label and a running_detail
    /// line.
    /// </summary>
    public static readonly ResourceKey CheckRunningDetail = ResourceKey.For("setup.import.check.running_detail");

    /// <summary>
    /// ready, fix and skip are the outcome choices for the check. Only skip has a companion _desc
    /// key; fix has fix_note instead.
    /// </summary>
    public static readonly ResourceKey CheckReady = ResourceKey.For("setup.import.check.ready");
    public static readonly ResourceKey CheckFix = ResourceKey.For("setup.import.check.fix");
    public static readonly ResourceKey CheckSkip = ResourceKey.For("setup.import.check.skip");
    public static readonly ResourceKey CheckSkipDesc = ResourceKey.For("setup.import.check.skip_desc");
    public static readonly ResourceKey CheckFixNote = ResourceKey.For("setup.import.check.fix_note");
    /// <summary>
    /// The problems table uses col_row, col_wrong and col_fix, the same col_ shape as step two's
    /// matching table.
    /// </summary>
    public static readonly ResourceKey CheckProblemsHeading = ResourceKey.For("setup.import.check.problems_heading");
    public static readonly ResourceKey CheckColRow = ResourceKey.For("setup.import.check.col_row");
    public static readonly ResourceKey CheckColWrong = ResourceKey.For("setup.import.check.col_wrong");
    public static readonly ResourceKey CheckColFix = ResourceKey.For("setup.import.check.col_fix");
    public static readonly ResourceKey CheckMore = ResourceKey.For("setup.import.check.more");
    /// <summary>
    /// Besides the problem list there are three more check outcomes, each with its own key:
    /// header_refused, empty and all_skipped.
    /// </summary>
    public static readonly ResourceKey CheckHeaderRefused = ResourceKey.For("setup.import.check.header_refused");
    public static readonly ResourceKey CheckEmpty = ResourceKey.For("setup.import.check.empty");
    public static readonly ResourceKey CheckAllSkipped = ResourceKey.For("setup.import.check.all_skipped");

    /// <summary>
    /// CheckRefused has three reason_ keys beside it: fix, wait and nothing.
    /// </summary>
    public static readonly ResourceKey CheckRefused = ResourceKey.For("setup.import.check.refused");
    public static readonly ResourceKey CheckReasonFix = ResourceKey.For("setup.import.check.reason_fix");
    public static readonly ResourceKey CheckReasonWait = ResourceKey.For("setup.import.check.reason_wait");
    public static readonly ResourceKey CheckReasonNothing = ResourceKey.For("setup.import.check.reason_nothing");

    /// <summary>
    /// The fix. keys name specific row corrections: no_name, unit and price, plus a refused case.
    /// FixUnit and FixPrice line up with FieldUnit and FieldPrice at the end of the class.
    /// </summary>
    public static readonly ResourceKey FixNoName = ResourceKey.For("setup.import.fix.no_name");
    public static readonly ResourceKey FixUnit = ResourceKey.For("setup.import.fix.unit");
    public static readonly ResourceKey FixPrice = ResourceKey.For("setup.import.fix.price");
    public static readonly ResourceKey FixRefused = ResourceKey.For("setup.import.fix.refused");

    /// <summary>
    /// The skipped. keys hold a heading and a not_changed line.
    /// </summary>
    public static readonly ResourceKey SkippedHeading = ResourceKey.For("setup.import.skipped.heading");
    public static readonly ResourceKey SkippedNotChanged = ResourceKey.For("setup.import.skipped.not_changed");

    // ── Review of what the file holds (step 3) ──────────────────────────────
    public static readonly ResourceKey PreviewHeadlineProducts =
        ResourceKey.For("setup.import.preview.headline.products");
    /// <summary>
    /// The preview headline keys use the same products/customers/suppliers trio as the tiles and
    /// the done headlines.
    /// </summary>
    public static readonly ResourceKey PreviewHeadlineCustomers =
        ResourceKey.For("setup.import.preview.headline.customers");
    public static readonly ResourceKey PreviewHeadlineSuppliers =
        ResourceKey.For("setup.import.preview.headline.suppliers");
    public static readonly ResourceKey PreviewNothingChanges =
        ResourceKey.For("setup.import.preview.nothing_changes");
    /// <summary>
    /// The preview counts have separate added and skipped keys, and skipped has its own _desc line.
    /// </summary>
    public static readonly ResourceKey PreviewAdded = ResourceKey.For("setup.import.preview.added");
    public static readonly ResourceKey PreviewSkipped = ResourceKey.For("setup.import.preview.skipped");
    public static readonly ResourceKey PreviewSkippedDesc =
        ResourceKey.For("setup.import.preview.skipped_desc");
    /// <summary>
    /// sample, row and new are used for the preview's example rows.
    /// </summary>
    public static readonly ResourceKey PreviewSample = ResourceKey.For("setup.import.preview.sample");
    public static readonly ResourceKey PreviewRow = ResourceKey.For("setup.import.preview.row");
    public static readonly ResourceKey PreviewNew = ResourceKey.For("setup.import.preview.new");

    // ── Importing ───────────────────────────────────────────────────────────
    public static readonly ResourceKey RunningLabel = ResourceKey.For("setup.import.running.label");
    /// <summary>
    /// The import-running keys have the same two-part shape as check.running and
    /// check.running_detail: a label and a detail line.
    /// </summary>
    public static readonly ResourceKey RunningDetail = ResourceKey.For("setup.import.running.detail");

    // ── What the list of records is called ──────────────────────────────────
    public static readonly ResourceKey ListProducts = ResourceKey.For("setup.import.list.products");
    /// <summary>
    /// The list. keys give each list kind its own name, separate from the headline keys that name
    /// the same three kinds.
    /// </summary>
    public static readonly ResourceKey ListCustomers = ResourceKey.For("setup.import.list.customers");
    public static readonly ResourceKey ListSuppliers = ResourceKey.For("setup.import.list.suppliers");

    public static readonly ResourceKey DoneHeadlineProducts =
        ResourceKey.For("setup.import.done.headline.products");
    public static readonly ResourceKey DoneHeadlineCustomers =
        ResourceKey.For("setup.import.done.headline.customers");
    public static readonly ResourceKey DoneHeadlineSuppliers =
        ResourceKey.For("setup.import.done.headline.suppliers");
    /// <summary>
    /// DoneMessage and DoneMessageNone are alternatives. The _none variant is a separate key, not a
    /// parameter of the first.
    /// </summary>
    public static readonly ResourceKey DoneMessage = ResourceKey.For("setup.import.done.message");
    public static readonly ResourceKey DoneMessageNone = ResourceKey.For("setup.import.done.message_none");
    /// <summary>
    /// The outcome counts each have their own key: added, skipped, not_added and already_here.
    /// </summary>
    public static readonly ResourceKey DoneAdded = ResourceKey.For("setup.import.done.added");
    public static readonly ResourceKey DoneSkipped = ResourceKey.For("setup.import.done.skipped");
    public static readonly ResourceKey DoneNotAdded = ResourceKey.For("setup.import.done.not_added");
    public static readonly ResourceKey DoneAlreadyHere = ResourceKey.For("setup.import.done.already_here");
    /// <summary>
    /// A partial result has its own headline, message and problems heading, apart from the
    /// full-success keys above.
    /// </summary>
    public static readonly ResourceKey DonePartialHeadline = ResourceKey.For("setup.import.done.partial_headline");
    public static readonly ResourceKey DonePartialMessage = ResourceKey.For("setup.import.done.partial_message");
    public static readonly ResourceKey DoneProblemsHeading = ResourceKey.For("setup.import.done.problems_heading");
    /// <summary>
    /// The done screen's two buttons are keyed as primary and secondary, not by what they do.
    /// </summary>
    public static readonly ResourceKey DonePrimary = ResourceKey.For("setup.import.done.primary");
    public static readonly ResourceKey DoneSecondary = ResourceKey.For("setup.import.done.secondary");

    /// <summary>
    /// One failure headline is paired with three reason keys: not_permitted, locked and generic.
    /// </summary>
    public static readonly ResourceKey FailHeadline = ResourceKey.For("setup.import.fail.headline");
    public static readonly ResourceKey FailNotPermitted = ResourceKey.For("setup.import.fail.not_permitted");
    public static readonly ResourceKey FailLocked = ResourceKey.For("setup.import.fail.locked");
    public static readonly ResourceKey FailGeneric = ResourceKey.For("setup.import.fail.generic");

    // ── Export tab — step 1: which list ─────────────────────────────────────
    public static readonly ResourceKey ExportListHeading = ResourceKey.For("setup.import.export.list_heading");
    /// <summary>
    /// The first export step has a heading and a lists_name key under export.
    /// </summary>
    public static readonly ResourceKey ExportListsName = ResourceKey.For("setup.import.export.lists_name");

    // ── Export tab — step 2: the format ─────────────────────────────────────
    public static readonly ResourceKey ExportFormatHeading = ResourceKey.For("setup.import.export.format_heading");
    /// <summary>
    /// The second export step has a heading, a hint and a formats_name key.
    /// </summary>
    public static readonly ResourceKey ExportFormatHint = ResourceKey.For("setup.import.export.format_hint");
    public static readonly ResourceKey ExportFormatsName = ResourceKey.For("setup.import.export.formats_name");
    /// <summary>
    /// The three format keys live under setup.import.format., not under export., even though this
    /// class groups them with the export step.
    /// </summary>
    public static readonly ResourceKey FormatXlsx = ResourceKey.For("setup.import.format.xlsx");
    public static readonly ResourceKey FormatCsv = ResourceKey.For("setup.import.format.csv");
    public static readonly ResourceKey FormatPdf = ResourceKey.For("setup.import.format.pdf");
    /// <summary>
    /// Each export format has a note key, and xlsx has a second one, note_xlsx_read.
    /// </summary>
    public static readonly ResourceKey ExportNoteCsv = ResourceKey.For("setup.import.export.note_csv");
    public static readonly ResourceKey ExportNoteXlsx = ResourceKey.For("setup.import.export.note_xlsx");
    public static readonly ResourceKey ExportNoteXlsxRead = ResourceKey.For("setup.import.export.note_xlsx_read");
    public static readonly ResourceKey ExportNotePdf = ResourceKey.For("setup.import.export.note_pdf");

    // ── Export — the button and the outcome messages ────────────────────────
    public static readonly ResourceKey ExportButton = ResourceKey.For("setup.import.export.button");
    /// <summary>
    /// Export outcomes are keyed separately: recorded, saved to the folder, saved to a chosen
    /// place, failed and refused.
    /// </summary>
    public static readonly ResourceKey ExportRecorded = ResourceKey.For("setup.import.export.recorded");
    public static readonly ResourceKey ExportSavedFolder = ResourceKey.For("setup.import.export.saved_folder");
    public static readonly ResourceKey ExportSavedChosen = ResourceKey.For("setup.import.export.saved_chosen");
    /// <summary>
    /// unrepresentable is declared right before save_anyway, the caption offered next to it.
    /// </summary>
    public static readonly ResourceKey ExportUnrepresentable =
        ResourceKey.For("setup.import.export.unrepresentable");
    public static readonly ResourceKey ExportSaveAnyway = ResourceKey.For("setup.import.export.save_anyway");
    public static readonly ResourceKey ExportFailed = ResourceKey.For("setup.import.export.failed");
    public static readonly ResourceKey ExportRefused = ResourceKey.For("setup.import.export.refused");

    // ── History ─────────────────────────────────────────────────────────────
    public static readonly ResourceKey HistoryNote = ResourceKey.For("setup.import.history.note");
    /// <summary>
    /// The history filter trio is all, imports and exports, plus a filters_name key for the group.
    /// </summary>
    public static readonly ResourceKey HistoryFilterAll = ResourceKey.For("setup.import.history.filter_all");
    public static readonly ResourceKey HistoryFilterImports = ResourceKey.For("setup.import.history.filter_imports");
    public static readonly ResourceKey HistoryFilterExports = ResourceKey.For("setup.import.history.filter_exports");
    public static readonly ResourceKey HistoryFiltersName = ResourceKey.For("setup.import.history.filters_name");
    /// <summary>
    /// The history table has four column keys: when, what, how and by.
    /// </summary>
    public static readonly ResourceKey HistoryColWhen = ResourceKey.For("setup.import.history.col_when");
    public static readonly ResourceKey HistoryColWhat = ResourceKey.For("setup.import.history.col_what");
    public static readonly ResourceKey HistoryColHow = ResourceKey.For("setup.import.history.col_how");
    public static readonly ResourceKey HistoryColBy = ResourceKey.For("setup.import.history.col_by");
    /// <summary>
    /// Each row's kind is one of two keys, kind_import or kind_export.
    /// </summary>
    public static readonly ResourceKey HistoryKindImport = ResourceKey.For("setup.import.history.kind_import");
    public static readonly ResourceKey HistoryKindExport = ResourceKey.For("setup.import.history.kind_export");
    /// <summary>
    /// counts and counts_failed are alternative wordings for a row's totals. rows and template are
    /// separate entries.
    /// </summary>
    public static readonly ResourceKey HistoryCounts = ResourceKey.For("setup.import.history.counts");
    public static readonly ResourceKey HistoryCountsFailed = ResourceKey.For("setup.import.history.counts_failed");
    public static readonly ResourceKey HistoryRows = ResourceKey.For("setup.import.history.rows");
    public static readonly ResourceKey HistoryTemplate = ResourceKey.For("setup.import.history.template");
    public static readonly ResourceKey HistoryTableWhat = ResourceKey.For("setup.import.history.table_what");
    /// <summary>
    /// untitled and unknown_user are the fallback wordings for a missing title and a missing user.
    /// </summary>
    public static readonly ResourceKey HistoryUntitled = ResourceKey.For("setup.import.history.untitled");
    public static readonly ResourceKey HistoryUnknownUser = ResourceKey.For("setup.import.history.unknown_user");
    /// <summary>
    /// The history area keeps empty and loading as distinct keys.
    /// </summary>
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("setup.import.history.empty");
    public static readonly ResourceKey HistoryLoading = ResourceKey.For("setup.import.history.loading");

    // ── Window search entries ───────────────────────────────────────────────
    public static readonly ResourceKey SearchImportCustomers =
        ResourceKey.For("setup.import.search.import_customers");
    /// <summary>
    /// Each window search entry is a pair: a title key and a matching _text key. Keep both when
    /// adding or removing an entry.
    /// </summary>
    public static readonly ResourceKey SearchImportCustomersText =
        ResourceKey.For("setup.import.search.import_customers_text");
    public static readonly ResourceKey SearchImportSuppliers =
        ResourceKey.For("setup.import.search.import_suppliers");
    public static readonly ResourceKey SearchImportSuppliersText =
        ResourceKey.For("setup.import.search.import_suppliers_text");
    public static readonly ResourceKey SearchExportProducts =
        ResourceKey.For("setup.import.search.export_products");
    public static readonly ResourceKey SearchExportProductsText =
        ResourceKey.For("setup.import.search.export_products_text");
    public static readonly ResourceKey SearchExportCustomers =
        ResourceKey.For("setup.import.search.export_customers");
    public static readonly ResourceKey SearchExportCustomersText =
        ResourceKey.For("setup.import.search.export_customers_text");
    public static readonly ResourceKey SearchExportSuppliers =
        ResourceKey.For("setup.import.search.export_suppliers");
    public static readonly ResourceKey SearchExportSuppliersText =
        ResourceKey.For("setup.import.search.export_suppliers_text");
    /// <summary>
    /// The history search entry follows the same title-and-_text pair shape.
    /// </summary>
    public static readonly ResourceKey SearchHistory =
        ResourceKey.For("setup.import.search.history");
    public static readonly ResourceKey SearchHistoryText =
        ResourceKey.For("setup.import.search.history_text");

    // ── The shop's own field names ──────────────────────────────────────────
    public static readonly ResourceKey FieldName = ResourceKey.For("setup.import.field.name");
    /// <summary>
    /// The field keys name the shop's own columns under setup.import.field. FieldNameUrdu is a
    /// separate key from FieldName.
    /// </summary>
    public static readonly ResourceKey FieldNameUrdu = ResourceKey.For("setup.import.field.name_urdu");
    public static readonly ResourceKey FieldUnit = ResourceKey.For("setup.import.field.unit");
    public static readonly ResourceKey FieldPrice = ResourceKey.For("setup.import.field.price");
    public static readonly ResourceKey FieldCost = ResourceKey.For("setup.import.field.cost");
    public static readonly ResourceKey FieldSku = ResourceKey.For("setup.import.field.sku");
    public static readonly ResourceKey FieldBarcode = ResourceKey.For("setup.import.field.barcode");
    /// <summary>
    /// The contact fields are phone, email, address and city.
    /// </summary>
    public static readonly ResourceKey FieldPhone = ResourceKey.For("setup.import.field.phone");
    public static readonly ResourceKey FieldEmail = ResourceKey.For("setup.import.field.email");
    public static readonly ResourceKey FieldAddress = ResourceKey.For("setup.import.field.address");
    public static readonly ResourceKey FieldCity = ResourceKey.For("setup.import.field.city");
    /// <summary>
    /// The code, company and contact fields each have their own key.
    /// </summary>
    public static readonly ResourceKey FieldCode = ResourceKey.For("setup.import.field.code");
    public static readonly ResourceKey FieldCompany = ResourceKey.For("setup.import.field.company");
    public static readonly ResourceKey FieldContact = ResourceKey.For("setup.import.field.contact");
    /// <summary>
    /// FieldNtn and FieldStrn keep their names as the lowercase segments ntn and strn in their key
    /// strings.
    /// </summary>
    public static readonly ResourceKey FieldNtn = ResourceKey.For("setup.import.field.ntn");
    public static readonly ResourceKey FieldStrn = ResourceKey.For("setup.import.field.strn");
}
