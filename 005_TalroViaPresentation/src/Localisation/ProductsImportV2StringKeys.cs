/*
 * Holds the resource keys for a product import flow's screens and messages as static readonly
 * fields. Each key is built once by passing a dotted path to ResourceKey.For. Every path in the
 * class starts with "products.import.". The segment after that mostly matches the section comments
 * above each group, such as match, check, mode, confirm, running and done. Each path is written in
 * one place, and code that needs it reads the field. The class holds no mutable state, and none of
 * its fields can be reassigned after initialisation.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Because the class is static, it cannot be instantiated. C# runs the field initialisers below
/// once, in the order written, before any field is first read. If any ResourceKey.For call threw,
/// the exception would reach the caller as a TypeInitializationException on first access to any key
/// in this class, not only the failing one.
/// </summary>
public static class ProductsImportV2StringKeys
{
    /// <summary>
    /// This key and the next two share the "landing" segment. The two template keys that follow
    /// differ only in their last segment, template_workbook versus template_csv, so a new format
    /// would add a third sibling there.
    /// </summary>
    public static readonly ResourceKey LandingPrompt = ResourceKey.For("products.import.landing.prompt");
    public static readonly ResourceKey LandingTemplateWorkbook = ResourceKey.For("products.import.landing.template_workbook");
    public static readonly ResourceKey LandingTemplateCsv = ResourceKey.For("products.import.landing.template_csv");
    /// <summary>
    /// These three sit under a "template" segment of their own, apart from
    /// "landing.template_workbook". A search for the path "products.import.landing" therefore does
    /// not find them.
    /// </summary>
    public static readonly ResourceKey TemplateSaved = ResourceKey.For("products.import.template.saved");
    public static readonly ResourceKey TemplateFailed = ResourceKey.For("products.import.template.failed");
    public static readonly ResourceKey TemplateRefused = ResourceKey.For("products.import.template.refused");
    /// <summary>
    /// "file.saved" and "file.save_failed" use the segment "file", while the next four use
    /// "file_name". A plain text search for "products.import.file" matches all six paths, so
    /// searching for "products.import.file." with the dot is needed to reach only these two.
    /// </summary>
    public static readonly ResourceKey FileSaved = ResourceKey.For("products.import.file.saved");
    public static readonly ResourceKey FileSaveFailed = ResourceKey.For("products.import.file.save_failed");
    /// <summary>
    /// Four keys sit under "file_name": two named after the file formats, matching the landing
    /// template pair, and two named problem_rows and substitutions. The substitutions key shares
    /// its last word with "done.download_substitutions" further down.
    /// </summary>
    public static readonly ResourceKey FileNameWorkbook = ResourceKey.For("products.import.file_name.workbook");
    public static readonly ResourceKey FileNameCsv = ResourceKey.For("products.import.file_name.csv");
    public static readonly ResourceKey FileNameProblemRows = ResourceKey.For("products.import.file_name.problem_rows");
    public static readonly ResourceKey FileNameSubstitutions = ResourceKey.For("products.import.file_name.substitutions");

    // What a product import can do
    public static readonly ResourceKey GoodModesLead = ResourceKey.For("products.import.good.modes_lead");
    /// <summary>
    /// The "good" segment holds three lead and text pairs: modes, new and file. Each pair shares a
    /// prefix and differs only in the suffix _lead or _text, so adding a topic means adding both
    /// halves.
    /// </summary>
    public static readonly ResourceKey GoodModesText = ResourceKey.For("products.import.good.modes_text");
    public static readonly ResourceKey GoodNewLead = ResourceKey.For("products.import.good.new_lead");
    public static readonly ResourceKey GoodNewText = ResourceKey.For("products.import.good.new_text");
    public static readonly ResourceKey GoodFileLead = ResourceKey.For("products.import.good.file_lead");
    public static readonly ResourceKey GoodFileText = ResourceKey.For("products.import.good.file_text");
    /// <summary>
    /// The "choose" segment starts here and continues with the sheet keys in the sheets screen
    /// section further down. Those later keys also use "choose." even though they are declared
    /// apart.
    /// </summary>
    public static readonly ResourceKey ChooseReading = ResourceKey.For("products.import.choose.reading");
    public static readonly ResourceKey ChooseSheetHeading = ResourceKey.For("products.import.choose.sheet_heading");
    public static readonly ResourceKey ChooseSheetHint = ResourceKey.For("products.import.choose.sheet_hint");
    /// <summary>
    /// The field name follows the path's plural "sheets_name", while its neighbours use the
    /// singular "sheet_heading", "sheet_hint" and "sheet_empty". ChooseNoSheet maps to "no_sheet".
    /// </summary>
    public static readonly ResourceKey ChooseSheetsName = ResourceKey.For("products.import.choose.sheets_name");
    public static readonly ResourceKey ChooseSheetEmpty = ResourceKey.For("products.import.choose.sheet_empty");
    public static readonly ResourceKey ChooseNoSheet = ResourceKey.For("products.import.choose.no_sheet");

    // Why a workbook can't be opened at all (refuses the whole file)
    public static readonly ResourceKey RefuseTooLarge = ResourceKey.For("products.import.refuse.too_large");
    public static readonly ResourceKey RefuseExpands = ResourceKey.For("products.import.refuse.expands");
    public static readonly ResourceKey RefuseCells = ResourceKey.For("products.import.refuse.cells");
    public static readonly ResourceKey RefuseTooManyRows = ResourceKey.For("products.import.refuse.too_many_rows");
    public static readonly ResourceKey RefuseTooManyColumns = ResourceKey.For("products.import.refuse.too_many_columns");
    public static readonly ResourceKey RefuseNotWorkbook = ResourceKey.For("products.import.refuse.not_workbook");
    public static readonly ResourceKey RefuseUnsupported = ResourceKey.For("products.import.refuse.unsupported");
    public static readonly ResourceKey RefuseDamaged = ResourceKey.For("products.import.refuse.damaged");

    // The column matching screen
    public static readonly ResourceKey MatchRecognised = ResourceKey.For("products.import.match.recognised");
    /// <summary>
    /// These nine keys, from core to variants, use a three-level path "match.group.&lt;name&gt;".
    /// They are the only keys under "match" with that extra level.
    /// </summary>
    public static readonly ResourceKey MatchGroupCore = ResourceKey.For("products.import.match.group.core");
    public static readonly ResourceKey MatchGroupClassification = ResourceKey.For("products.import.match.group.classification");
    public static readonly ResourceKey MatchGroupCounter = ResourceKey.For("products.import.match.group.counter");
    public static readonly ResourceKey MatchGroupStock = ResourceKey.For("products.import.match.group.stock");
    public static readonly ResourceKey MatchGroupBatches = ResourceKey.For("products.import.match.group.batches");
    public static readonly ResourceKey MatchGroupSerials = ResourceKey.For("products.import.match.group.serials");
    public static readonly ResourceKey MatchGroupPharmacy = ResourceKey.For("products.import.match.group.pharmacy");
    public static readonly ResourceKey MatchGroupPacks = ResourceKey.For("products.import.match.group.packs");
    public static readonly ResourceKey MatchGroupVariants = ResourceKey.For("products.import.match.group.variants");
    /// <summary>
    /// The required keys come as a heading and note pair. MatchFound and MatchNotFound then form a
    /// pair differing by the "not_" prefix.
    /// </summary>
    public static readonly ResourceKey MatchRequiredHeading = ResourceKey.For("products.import.match.required_heading");
    public static readonly ResourceKey MatchRequiredNote = ResourceKey.For("products.import.match.required_note");
    public static readonly ResourceKey MatchFound = ResourceKey.For("products.import.match.found");
    public static readonly ResourceKey MatchNotFound = ResourceKey.For("products.import.match.not_found");
    public static readonly ResourceKey MatchColumnsHeading = ResourceKey.For("products.import.match.columns_heading");
    public static readonly ResourceKey MatchColumnsIntro = ResourceKey.For("products.import.match.columns_intro");
    /// <summary>
    /// The three "match.col_" keys are in_file, examples and imports_as. Other screens have their
    /// own column keys under "check.col_", "names.col_" and "done.col_". Note
    /// "match.col_imports_as" here against "names.col_import_as" on the names screen; the two paths
    /// differ by one letter.
    /// </summary>
    public static readonly ResourceKey MatchColInFile = ResourceKey.For("products.import.match.col_in_file");
    public static readonly ResourceKey MatchColExamples = ResourceKey.For("products.import.match.col_examples");
    public static readonly ResourceKey MatchColImportsAs = ResourceKey.For("products.import.match.col_imports_as");
    public static readonly ResourceKey MatchNoExamples = ResourceKey.For("products.import.match.no_examples");
    /// <summary>
    /// MatchPick, MatchNotInEdition, MatchDuplicates and MatchReason all sit directly under
    /// "match". Their field names add only the "Match" prefix to the path's last segment.
    /// </summary>
    public static readonly ResourceKey MatchPick = ResourceKey.For("products.import.match.pick");
    public static readonly ResourceKey MatchNotInEdition = ResourceKey.For("products.import.match.not_in_edition");
    public static readonly ResourceKey MatchDuplicates = ResourceKey.For("products.import.match.duplicates");
    public static readonly ResourceKey MatchReason = ResourceKey.For("products.import.match.reason");
    /// <summary>
    /// The path is split onto the next line only for width; it is one literal, passed the same way
    /// as the others.
    /// </summary>
    public static readonly ResourceKey MatchCannotFind =
        ResourceKey.For("products.import.match.cannot_find");

    // The check screen
    public static readonly ResourceKey CounterReady = ResourceKey.For("products.import.check.counter.ready");
    public static readonly ResourceKey CounterReadyDesc = ResourceKey.For("products.import.check.counter.ready_desc");
    public static readonly ResourceKey CounterFixed = ResourceKey.For("products.import.check.counter.fixed");
    public static readonly ResourceKey CounterFixedDesc = ResourceKey.For("products.import.check.counter.fixed_desc");
    public static readonly ResourceKey CounterInvalid = ResourceKey.For("products.import.check.counter.invalid");
    public static readonly ResourceKey CounterInvalidDesc = ResourceKey.For("products.import.check.counter.invalid_desc");
    public static readonly ResourceKey CounterDuplicate = ResourceKey.For("products.import.check.counter.duplicate");
    public static readonly ResourceKey CounterDuplicateDesc = ResourceKey.For("products.import.check.counter.duplicate_desc");
    /// <summary>
    /// CheckPackRows sits directly under "check". The keys that follow open a "check.created"
    /// subgroup even though their field names start with "Created" and not "Check".
    /// </summary>
    public static readonly ResourceKey CheckPackRows = ResourceKey.For("products.import.check.pack_rows");
    /// <summary>
    /// Eight keys share "check.created": heading, line, tick, off_note, then categories, brands and
    /// attributes, and new_attribute.
    /// </summary>
    public static readonly ResourceKey CreatedHeading = ResourceKey.For("products.import.check.created.heading");
    public static readonly ResourceKey CreatedLine = ResourceKey.For("products.import.check.created.line");
    public static readonly ResourceKey CreatedTick = ResourceKey.For("products.import.check.created.tick");
    public static readonly ResourceKey CreatedOffNote = ResourceKey.For("products.import.check.created.off_note");
    public static readonly ResourceKey CreatedCategories = ResourceKey.For("products.import.check.created.categories");
    public static readonly ResourceKey CreatedBrands = ResourceKey.For("products.import.check.created.brands");
    public static readonly ResourceKey CreatedAttributes = ResourceKey.For("products.import.check.created.attributes");
    public static readonly ResourceKey CreatedNewAttribute = ResourceKey.For("products.import.check.created.new_attribute");
    /// <summary>
    /// RowsUsing is declared among the created keys, but its path "check.rows_using" is not under
    /// "check.created".
    /// </summary>
    public static readonly ResourceKey RowsUsing = ResourceKey.For("products.import.check.rows_using");
    /// <summary>
    /// The units pair sits under "check.units". That is a separate path from "names.units_heading"
    /// and "names.units_line" on the names screen, so the two screens do not share these texts.
    /// </summary>
    public static readonly ResourceKey UnitsHeading = ResourceKey.For("products.import.check.units.heading");
    public static readonly ResourceKey UnitsLine = ResourceKey.For("products.import.check.units.line");
    public static readonly ResourceKey ProblemsHeading = ResourceKey.For("products.import.check.problems.heading");
    /// <summary>
    /// The three column keys are "check.col_column", "check.col_typed" and "check.col_becomes".
    /// TypedEmpty then sits directly under "check", while the four Becomes keys after it sit one
    /// level deeper under "check.becomes".
    /// </summary>
    public static readonly ResourceKey ColColumn = ResourceKey.For("products.import.check.col_column");
    public static readonly ResourceKey ColTyped = ResourceKey.For("products.import.check.col_typed");
    public static readonly ResourceKey ColBecomes = ResourceKey.For("products.import.check.col_becomes");
    public static readonly ResourceKey TypedEmpty = ResourceKey.For("products.import.check.typed_empty");
    public static readonly ResourceKey BecomesLeftOut = ResourceKey.For("products.import.check.becomes.left_out");
    public static readonly ResourceKey BecomesEmpty = ResourceKey.For("products.import.check.becomes.empty");
    public static readonly ResourceKey BecomesPackSkipped = ResourceKey.For("products.import.check.becomes.pack_skipped");
    public static readonly ResourceKey BecomesPlain = ResourceKey.For("products.import.check.becomes.plain");
    /// <summary>
    /// ProblemsMore shares the "check.problems" prefix with ProblemsHeading even though other keys
    /// are declared between them.
    /// </summary>
    public static readonly ResourceKey ProblemsMore = ResourceKey.For("products.import.check.problems.more");
    /// <summary>
    /// Show and hide form a pair under "check.warnings", differing only in the last segment.
    /// </summary>
    public static readonly ResourceKey WarningsShow = ResourceKey.For("products.import.check.warnings.show");
    public static readonly ResourceKey WarningsHide = ResourceKey.For("products.import.check.warnings.hide");
    /// <summary>
    /// The download key and its hint share the stem "download_rows". The hint adds "_hint" rather
    /// than a further dotted level.
    /// </summary>
    public static readonly ResourceKey DownloadRows = ResourceKey.For("products.import.check.download_rows");
    public static readonly ResourceKey DownloadRowsHint = ResourceKey.For("products.import.check.download_rows_hint");
    /// <summary>
    /// Three keys sit under "check.refused": columns, create and no_rows. RefusedNothingChosen near
    /// the end of the class uses "products.import.refused.nothing_chosen" instead, with no "check"
    /// segment.
    /// </summary>
    public static readonly ResourceKey RefusedColumns = ResourceKey.For("products.import.check.refused.columns");
    public static readonly ResourceKey RefusedCreate = ResourceKey.For("products.import.check.refused.create");
    public static readonly ResourceKey RefusedNoRows = ResourceKey.For("products.import.check.refused.no_rows");
    /// <summary>
    /// Both of these sit directly under "check", alongside CheckPackRows and TypedEmpty.
    /// </summary>
    public static readonly ResourceKey NothingImportable = ResourceKey.For("products.import.check.nothing_importable");
    public static readonly ResourceKey ReasonNothing = ResourceKey.For("products.import.check.reason_nothing");

    // The import mode – what a re-import does with a product already on the system
    public static readonly ResourceKey ModeHeading = ResourceKey.For("products.import.mode.heading");
    /// <summary>
    /// The field is plural but the path is the singular "mode.name". A search for "modes" in the
    /// paths finds "good.modes_lead" and "good.modes_text" but not this key.
    /// </summary>
    public static readonly ResourceKey ModesName = ResourceKey.For("products.import.mode.name");
    /// <summary>
    /// The modes are all, valid and fix, each with title, line and off. A new mode needs all three
    /// parts to match its siblings.
    /// </summary>
    public static readonly ResourceKey ModeAllTitle = ResourceKey.For("products.import.mode.all.title");
    public static readonly ResourceKey ModeAllLine = ResourceKey.For("products.import.mode.all.line");
    public static readonly ResourceKey ModeAllOff = ResourceKey.For("products.import.mode.all.off");
    public static readonly ResourceKey ModeValidTitle = ResourceKey.For("products.import.mode.valid.title");
    public static readonly ResourceKey ModeValidLine = ResourceKey.For("products.import.mode.valid.line");
    public static readonly ResourceKey ModeValidOff = ResourceKey.For("products.import.mode.valid.off");
    public static readonly ResourceKey ModeFixTitle = ResourceKey.For("products.import.mode.fix.title");
    public static readonly ResourceKey ModeFixLine = ResourceKey.For("products.import.mode.fix.line");
    public static readonly ResourceKey ModeFixOff = ResourceKey.For("products.import.mode.fix.off");

    // The confirmation dialog
    public static readonly ResourceKey ConfirmHeading = ResourceKey.For("products.import.confirm.heading");
    public static readonly ResourceKey ConfirmLeftOut = ResourceKey.For("products.import.confirm.left_out");
    public static readonly ResourceKey ConfirmDefaulted = ResourceKey.For("products.import.confirm.defaulted");
    public static readonly ResourceKey ConfirmUnits = ResourceKey.For("products.import.confirm.units");
    public static readonly ResourceKey ConfirmCreates = ResourceKey.For("products.import.confirm.creates");
    public static readonly ResourceKey ConfirmDuplicates = ResourceKey.For("products.import.confirm.duplicates");
    public static readonly ResourceKey ConfirmChoose = ResourceKey.For("products.import.confirm.choose");

    // The import running
    public static readonly ResourceKey RunningLoading = ResourceKey.For("products.import.running.loading");
    public static readonly ResourceKey RunningPlanning = ResourceKey.For("products.import.running.planning");
    public static readonly ResourceKey RunningTaxonomy = ResourceKey.For("products.import.running.taxonomy");
    public static readonly ResourceKey RunningWriting = ResourceKey.For("products.import.running.writing");
    public static readonly ResourceKey RunningDetail = ResourceKey.For("products.import.running.detail");
    public static readonly ResourceKey RunningCancel = ResourceKey.For("products.import.running.cancel");
    public static readonly ResourceKey RunningStopping = ResourceKey.For("products.import.running.stopping");

    // The import done
    public static readonly ResourceKey DoneHeadlineNone = ResourceKey.For("products.import.done.headline_none");
    public static readonly ResourceKey DoneMessageClean = ResourceKey.For("products.import.done.message_clean");
    public static readonly ResourceKey DoneLeftOut = ResourceKey.For("products.import.done.left_out");
    public static readonly ResourceKey DoneDefaulted = ResourceKey.For("products.import.done.defaulted");
    public static readonly ResourceKey DoneDuplicates = ResourceKey.For("products.import.done.duplicates");
    public static readonly ResourceKey DoneFailures = ResourceKey.For("products.import.done.failures");
    /// <summary>
    /// Three keys sit under "done.tile". Only defaulted has a matching "_desc" key; left_out has
    /// none here.
    /// </summary>
    public static readonly ResourceKey TileLeftOut = ResourceKey.For("products.import.done.tile.left_out");
    public static readonly ResourceKey TileDefaulted = ResourceKey.For("products.import.done.tile.defaulted");
    public static readonly ResourceKey TileDefaultedDesc = ResourceKey.For("products.import.done.tile.defaulted_desc");
    /// <summary>
    /// DetailsHeading uses the plural "done.details_heading" directly under done. The seven keys
    /// after it use the singular subgroup "done.detail", so the two forms do not share a prefix.
    /// </summary>
    public static readonly ResourceKey DetailsHeading = ResourceKey.For("products.import.done.details_heading");
    public static readonly ResourceKey DetailCategories = ResourceKey.For("products.import.done.detail.categories");
    public static readonly ResourceKey DetailBrands = ResourceKey.For("products.import.done.detail.brands");
    public static readonly ResourceKey DetailAttributes = ResourceKey.For("products.import.done.detail.attributes");
    public static readonly ResourceKey DetailValues = ResourceKey.For("products.import.done.detail.values");
    public static readonly ResourceKey DetailPacks = ResourceKey.For("products.import.done.detail.packs");
    public static readonly ResourceKey DetailStock = ResourceKey.For("products.import.done.detail.stock");
    public static readonly ResourceKey DetailCompleted = ResourceKey.For("products.import.done.detail.completed");
    /// <summary>
    /// The stopped subgroup has headline, message and none, all under "done.stopped".
    /// </summary>
    public static readonly ResourceKey StoppedHeadline = ResourceKey.For("products.import.done.stopped.headline");
    public static readonly ResourceKey StoppedMessage = ResourceKey.For("products.import.done.stopped.message");
    public static readonly ResourceKey StoppedNone = ResourceKey.For("products.import.done.stopped.none");
    /// <summary>
    /// From here to the end of the done section, all keys sit directly under "done".
    /// </summary>
    public static readonly ResourceKey DoneChanged = ResourceKey.For("products.import.done.changed");
    public static readonly ResourceKey DoneNothing = ResourceKey.For("products.import.done.nothing");
    public static readonly ResourceKey DoneCheckAgain = ResourceKey.For("products.import.done.check_again");
    public static readonly ResourceKey DoneFailuresHeading = ResourceKey.For("products.import.done.failures_heading");
    public static readonly ResourceKey DonePartlyPill = ResourceKey.For("products.import.done.partly_pill");
    public static readonly ResourceKey DoneColWhat = ResourceKey.For("products.import.done.col_what");
    /// <summary>
    /// The path is split across two lines only for width; it is one literal.
    /// </summary>
    public static readonly ResourceKey DoneDownloadSubstitutions =
        ResourceKey.For("products.import.done.download_substitutions");
    /// <summary>
    /// The two incomplete keys share the "incomplete" word but differ in their first word,
    /// view_incomplete and incomplete_note, so they are not siblings by prefix.
    /// </summary>
    public static readonly ResourceKey DoneViewIncomplete = ResourceKey.For("products.import.done.view_incomplete");
    public static readonly ResourceKey DoneIncompleteNote = ResourceKey.For("products.import.done.incomplete_note");

    // The step indicator
    public static readonly ResourceKey StepProducts = ResourceKey.For("products.import.step.products");
    public static readonly ResourceKey StepNames = ResourceKey.For("products.import.step.names");
    public static readonly ResourceKey NextProducts = ResourceKey.For("products.import.step.next_products");
    public static readonly ResourceKey NextNames = ResourceKey.For("products.import.step.next_names");

    // Shown while a file is being read
    public static readonly ResourceKey ReadingFile = ResourceKey.For("products.import.reading");

    // The sheets screen
    public static readonly ResourceKey ChooseSheetNoneTicked = ResourceKey.For("products.import.choose.sheet_none_ticked");
    public static readonly ResourceKey ChooseSheetTickName = ResourceKey.For("products.import.choose.sheet_tick_name");
    public static readonly ResourceKey ChooseSheetIncompatible = ResourceKey.For("products.import.choose.sheet_incompatible");
    public static readonly ResourceKey ChooseSheetsCount = ResourceKey.For("products.import.choose.sheets_count");
    public static readonly ResourceKey ChooseSummarySheets = ResourceKey.For("products.import.choose.summary_sheets");
    /// <summary>
    /// LineInSheet sits directly under "products.import" with no screen segment.
    /// </summary>
    public static readonly ResourceKey LineInSheet = ResourceKey.For("products.import.line_in_sheet");

    // The products screen
    public static readonly ResourceKey ProductsIntro = ResourceKey.For("products.import.products.intro");
    public static readonly ResourceKey ProductsCategoriesHeading =
        ResourceKey.For("products.import.products.categories_heading");
    public static readonly ResourceKey ProductsBrandsHeading =
        ResourceKey.For("products.import.products.brands_heading");
    /// <summary>
    /// The find keys come in category and brand pairs. Each has a plain key and a "_name" key, and
    /// ProductsFindClear serves as the single clear key for both.
    /// </summary>
    public static readonly ResourceKey ProductsFindCategory =
        ResourceKey.For("products.import.products.find_category");
    public static readonly ResourceKey ProductsFindBrand = ResourceKey.For("products.import.products.find_brand");
    public static readonly ResourceKey ProductsFindCategoryName =
        ResourceKey.For("products.import.products.find_category_name");
    public static readonly ResourceKey ProductsFindBrandName =
        ResourceKey.For("products.import.products.find_brand_name");
    public static readonly ResourceKey ProductsFindClear = ResourceKey.For("products.import.products.find_clear");
    /// <summary>
    /// Select and clear keys use plural nouns, select_all_categories and clear_brands. The find and
    /// empty keys nearby use the singular, such as find_category and no_brand.
    /// </summary>
    public static readonly ResourceKey ProductsSelectAllCategories =
        ResourceKey.For("products.import.products.select_all_categories");
    public static readonly ResourceKey ProductsClearCategories =
        ResourceKey.For("products.import.products.clear_categories");
    public static readonly ResourceKey ProductsSelectAllBrands =
        ResourceKey.For("products.import.products.select_all_brands");
    public static readonly ResourceKey ProductsClearBrands = ResourceKey.For("products.import.products.clear_brands");
    public static readonly ResourceKey ProductsCategoriesName =
        ResourceKey.For("products.import.products.categories_name");
    public static readonly ResourceKey ProductsBrandsName = ResourceKey.For("products.import.products.brands_name");
    public static readonly ResourceKey ProductsNoCategory = ResourceKey.For("products.import.products.no_category");
    public static readonly ResourceKey ProductsNoBrand = ResourceKey.For("products.import.products.no_brand");
    /// <summary>
    /// The pill and hint keys both cover new, cannot and several, so each state has one pill key
    /// and one hint key ending with the same word.
    /// </summary>
    public static readonly ResourceKey ProductsPillNew = ResourceKey.For("products.import.products.pill_new");
    public static readonly ResourceKey ProductsPillCannot = ResourceKey.For("products.import.products.pill_cannot");
    public static readonly ResourceKey ProductsPillSeveral = ResourceKey.For("products.import.products.pill_several");
    public static readonly ResourceKey ProductsHintNew = ResourceKey.For("products.import.products.hint_new");
    public static readonly ResourceKey ProductsHintCannot = ResourceKey.For("products.import.products.hint_cannot");
    public static readonly ResourceKey ProductsHintSeveral = ResourceKey.For("products.import.products.hint_several");
    /// <summary>
    /// The count keys sit under "products.import.products", but the two joining keys after them do
    /// not.
    /// </summary>
    public static readonly ResourceKey ProductsCountProducts =
        ResourceKey.For("products.import.products.count_products");
    public static readonly ResourceKey ProductsCountVariants =
        ResourceKey.For("products.import.products.count_variants");
    /// <summary>
    /// CountsJoined and CountsAnd sit directly under "products.import", not under
    /// "products.import.products", even though they are declared in the products screen section.
    /// </summary>
    public static readonly ResourceKey CountsJoined = ResourceKey.For("products.import.counts_joined");
    public static readonly ResourceKey CountsAnd = ResourceKey.For("products.import.counts_and");
    /// <summary>
    /// The two summary keys differ only in their last word, both and chosen, while ProductsReason
    /// stands alone under "products".
    /// </summary>
    public static readonly ResourceKey ProductsSummaryBoth = ResourceKey.For("products.import.products.summary_both");
    public static readonly ResourceKey ProductsSummaryChosen = ResourceKey.For("products.import.products.summary_chosen");
    public static readonly ResourceKey ProductsReason = ResourceKey.For("products.import.products.reason");

    // The names screen
    public static readonly ResourceKey NamesIntro = ResourceKey.For("products.import.names.intro");
    public static readonly ResourceKey NamesNone = ResourceKey.For("products.import.names.none");
    /// <summary>
    /// The column keys are col_file, col_rows and col_import_as. The last is singular "import",
    /// unlike "match.col_imports_as" on the column matching screen.
    /// </summary>
    public static readonly ResourceKey NamesColFile = ResourceKey.For("products.import.names.col_file");
    public static readonly ResourceKey NamesColRows = ResourceKey.For("products.import.names.col_rows");
    public static readonly ResourceKey NamesColImportAs = ResourceKey.For("products.import.names.col_import_as");
    public static readonly ResourceKey NamesRows = ResourceKey.For("products.import.names.rows");
    /// <summary>
    /// Leave and create sit directly under "names". NamesUnitChoice uses "unit_choice", apart from
    /// the units keys further down.
    /// </summary>
    public static readonly ResourceKey NamesLeave = ResourceKey.For("products.import.names.leave");
    public static readonly ResourceKey NamesCreate = ResourceKey.For("products.import.names.create");
    public static readonly ResourceKey NamesUnitChoice = ResourceKey.For("products.import.names.unit_choice");
    /// <summary>
    /// The suggestion keys are use_suggestion, use_suggestion_name and use_all. The "_name" variant
    /// follows the same suffix pattern as the find keys on the products screen.
    /// </summary>
    public static readonly ResourceKey NamesUseSuggestion = ResourceKey.For("products.import.names.use_suggestion");
    public static readonly ResourceKey NamesUseSuggestionName =
        ResourceKey.For("products.import.names.use_suggestion_name");
    public static readonly ResourceKey NamesUseAll = ResourceKey.For("products.import.names.use_all");
    public static readonly ResourceKey NamesPickName = ResourceKey.For("products.import.names.pick_name");
    /// <summary>
    /// The three units keys use "names.units_" with an underscore, not a dotted "names.units."
    /// subgroup as "check.units" does.
    /// </summary>
    public static readonly ResourceKey NamesUnitsHeading = ResourceKey.For("products.import.names.units_heading");
    public static readonly ResourceKey NamesUnitsLine = ResourceKey.For("products.import.names.units_line");
    public static readonly ResourceKey NamesUnitsNote = ResourceKey.For("products.import.names.units_note");
    /// <summary>
    /// The categories headings come as a new and several pair, matching the new and several words
    /// of the products screen pills.
    /// </summary>
    public static readonly ResourceKey NamesCategoriesNewHeading =
        ResourceKey.For("products.import.names.categories_new_heading");
    public static readonly ResourceKey NamesCategoriesSeveralHeading =
        ResourceKey.For("products.import.names.categories_several_heading");
    public static readonly ResourceKey NamesBrandsHeading = ResourceKey.For("products.import.names.brands_heading");
    /// <summary>
    /// Values and attributes each get a heading, and attributes also get a line key. The tax
    /// heading stands alone.
    /// </summary>
    public static readonly ResourceKey NamesValuesHeading = ResourceKey.For("products.import.names.values_heading");
    public static readonly ResourceKey NamesAttributesHeading =
        ResourceKey.For("products.import.names.attributes_heading");
    public static readonly ResourceKey NamesAttributeLine = ResourceKey.For("products.import.names.attribute_line");
    public static readonly ResourceKey NamesTaxHeading = ResourceKey.For("products.import.names.tax_heading");

    // The check screen's confirmation box and the list of what the file
    // itself says is wrong
    public static readonly ResourceKey CheckNotChosen = ResourceKey.For("products.import.check.not_chosen");
    /// <summary>
    /// Five keys share "check.dup_": same_name, same_sku, same_barcode, parent_here and
    /// same_variant. All sit at the same level rather than in a "check.dup" subgroup.
    /// </summary>
    public static readonly ResourceKey CheckDupSameName = ResourceKey.For("products.import.check.dup_same_name");
    public static readonly ResourceKey CheckDupSameSku = ResourceKey.For("products.import.check.dup_same_sku");
    public static readonly ResourceKey CheckDupSameBarcode = ResourceKey.For("products.import.check.dup_same_barcode");
    public static readonly ResourceKey CheckDupParentHere = ResourceKey.For("products.import.check.dup_parent_here");
    public static readonly ResourceKey CheckDupSameVariant = ResourceKey.For("products.import.check.dup_same_variant");
    /// <summary>
    /// This path sits directly under "products.import", unlike the other refused keys under
    /// "check.refused", so it is the only one a search for "products.import.refused" finds.
    /// </summary>
    public static readonly ResourceKey RefusedNothingChosen =
        ResourceKey.For("products.import.refused.nothing_chosen");
}
