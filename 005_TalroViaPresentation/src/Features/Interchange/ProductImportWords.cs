/*
 * Supplies the wording for a product import screen as read-only string properties, each of which
 * looks up one resource key through the injected localiser at the moment it is read. The keys come
 * from three tables. SetupImportStringKeys covers wording shared with other imports,
 * ProductsImportStringKeys covers units, stock and recent ordering, and ProductsImportV2StringKeys
 * covers the rest. Nothing is cached, so a caller gets whatever the localiser returns at the time
 * of that read. The only state is the localiser, which is fixed at construction and checked for
 * null there.
 */
using System;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// Tags the class with the TableInterchange edition feature; the class itself never checks the
/// edition, so any gating happens wherever this attribute is read.
/// </summary>
[Core.Editions.EditionFeature(Core.Editions.Feature.TableInterchange)]
public sealed class ProductImportWords(ILocaliser localiser)
{
    /// <summary>
    /// Throws at construction, so a missing localiser fails where the object is built rather than
    /// on the first property read; Of reads this field for every lookup.
    /// </summary>
    private readonly ILocaliser localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));

    /// <summary>
    /// Every property below is expression-bodied, so each read makes a fresh localiser call; code
    /// that binds these repeatedly pays for a lookup every time.
    /// </summary>
    public string LandingTemplateWorkbook => Of(Localisation.ProductsImportV2StringKeys.LandingTemplateWorkbook);
    public string LandingTemplateCsv => Of(Localisation.ProductsImportV2StringKeys.LandingTemplateCsv);
    /// <summary>
    /// This key lives in the same SetupImportStringKeys table as the fully qualified lines around
    /// it; the using directive for the Localisation namespace is what lets the short name resolve.
    /// </summary>
    public string LandingChoose => Of(SetupImportStringKeys.LandingChoose);
    /// <summary>
    /// The file format names come from the shared setup table, so changing their wording changes it
    /// for every import that uses those keys.
    /// </summary>
    public string FormatXlsx => Of(Localisation.SetupImportStringKeys.FormatXlsx);
    public string FormatCsv => Of(Localisation.SetupImportStringKeys.FormatCsv);
    /// <summary>
    /// The guidance section pairs a Lead with a Text for each topic, and a pair's two keys always
    /// come from the same table. Adds uses the setup table, modes, new and file use the V2 table,
    /// and units and stock use the older products import table.
    /// </summary>
    public string GoodHeading => Of(Localisation.SetupImportStringKeys.GoodHeading);
    public string GoodAddsLead => Of(Localisation.SetupImportStringKeys.GoodAddsLead);
    public string GoodAddsText => Of(Localisation.SetupImportStringKeys.GoodAddsText);
    public string GoodModesLead => Of(Localisation.ProductsImportV2StringKeys.GoodModesLead);
    public string GoodModesText => Of(Localisation.ProductsImportV2StringKeys.GoodModesText);
    public string GoodNewLead => Of(Localisation.ProductsImportV2StringKeys.GoodNewLead);
    public string GoodNewText => Of(Localisation.ProductsImportV2StringKeys.GoodNewText);
    public string GoodUnitsLead => Of(Localisation.ProductsImportStringKeys.GoodUnitsLead);
    public string GoodUnitsText => Of(Localisation.ProductsImportStringKeys.GoodUnitsText);
    public string GoodStockLead => Of(Localisation.ProductsImportStringKeys.GoodStockLead);
    public string GoodStockText => Of(Localisation.ProductsImportStringKeys.GoodStockText);
    /// <summary>
    /// A label plus the two option names for ordering recent items, all from the older products
    /// import table.
    /// </summary>
    public string RecentOrderLabel => Of(Localisation.ProductsImportStringKeys.RecentOrderLabel);
    public string RecentOrderNewest => Of(Localisation.ProductsImportStringKeys.RecentOrderNewest);
    public string RecentOrderOldest => Of(Localisation.ProductsImportStringKeys.RecentOrderOldest);
    public string GoodFileLead => Of(Localisation.ProductsImportV2StringKeys.GoodFileLead);
    public string GoodFileText => Of(Localisation.ProductsImportV2StringKeys.GoodFileText);
    /// <summary>
    /// File and refusal wording is shared with other imports through the setup table.
    /// </summary>
    public string FileHeading => Of(Localisation.SetupImportStringKeys.FileHeading);
    public string FileHeaderNote => Of(Localisation.SetupImportStringKeys.FileHeaderNote);
    public string FileAnother => Of(Localisation.SetupImportStringKeys.FileAnother);
    public string RefuseHeading => Of(Localisation.SetupImportStringKeys.RefuseHeading);
    public string RefuseNothing => Of(Localisation.SetupImportStringKeys.RefuseNothing);
    /// <summary>
    /// Sheet choice wording for workbooks, followed by the reading-in-progress text.
    /// </summary>
    public string ChooseSheetHeading => Of(Localisation.ProductsImportV2StringKeys.ChooseSheetHeading);
    public string ChooseSheetHint => Of(Localisation.ProductsImportV2StringKeys.ChooseSheetHint);
    public string ChooseSheetsName => Of(Localisation.ProductsImportV2StringKeys.ChooseSheetsName);
    public string ChooseReading => Of(Localisation.ProductsImportV2StringKeys.ChooseReading);
    /// <summary>
    /// Wording for matching file columns to import fields: the required-fields note, the intro, and
    /// the three column headers of the matching table.
    /// </summary>
    public string MatchRequiredHeading => Of(Localisation.ProductsImportV2StringKeys.MatchRequiredHeading);
    public string MatchRequiredNote => Of(Localisation.ProductsImportV2StringKeys.MatchRequiredNote);
    public string MatchColumnsHeading => Of(Localisation.ProductsImportV2StringKeys.MatchColumnsHeading);
    public string MatchColumnsIntro => Of(Localisation.ProductsImportV2StringKeys.MatchColumnsIntro);
    public string MatchColInFile => Of(Localisation.ProductsImportV2StringKeys.MatchColInFile);
    public string MatchColExamples => Of(Localisation.ProductsImportV2StringKeys.MatchColExamples);
    public string MatchColImportsAs => Of(Localisation.ProductsImportV2StringKeys.MatchColImportsAs);
    /// <summary>
    /// The generic check-in-progress wording comes from the setup table, while RunningDetail
    /// further down is a separate V2 key for the run itself.
    /// </summary>
    public string CheckRunning => Of(Localisation.SetupImportStringKeys.CheckRunning);
    public string CheckRunningDetail => Of(Localisation.SetupImportStringKeys.CheckRunningDetail);
    /// <summary>
    /// The counters come as four pairs, ready, fixed, invalid and duplicate, and each has a Desc
    /// companion from the same V2 table.
    /// </summary>
    public string CounterReady => Of(Localisation.ProductsImportV2StringKeys.CounterReady);
    public string CounterReadyDesc => Of(Localisation.ProductsImportV2StringKeys.CounterReadyDesc);
    public string CounterFixed => Of(Localisation.ProductsImportV2StringKeys.CounterFixed);
    public string CounterFixedDesc => Of(Localisation.ProductsImportV2StringKeys.CounterFixedDesc);
    public string CounterInvalid => Of(Localisation.ProductsImportV2StringKeys.CounterInvalid);
    public string CounterInvalidDesc => Of(Localisation.ProductsImportV2StringKeys.CounterInvalidDesc);
    public string CounterDuplicate => Of(Localisation.ProductsImportV2StringKeys.CounterDuplicate);
    public string CounterDuplicateDesc => Of(Localisation.ProductsImportV2StringKeys.CounterDuplicateDesc);
    public string CreatedHeading => Of(Localisation.ProductsImportV2StringKeys.CreatedHeading);
    public string CreatedLine => Of(Localisation.ProductsImportV2StringKeys.CreatedLine);
    public string CreatedTick => Of(Localisation.ProductsImportV2StringKeys.CreatedTick);
    public string CreatedOffNote => Of(Localisation.ProductsImportV2StringKeys.CreatedOffNote);
    public string UnitsHeading => Of(Localisation.ProductsImportV2StringKeys.UnitsHeading);
    public string UnitsLine => Of(Localisation.ProductsImportV2StringKeys.UnitsLine);
    /// <summary>
    /// In the check table headers, ColRow, ColWrong and ColFix read setup keys whose names carry a
    /// Check prefix, so the property name does not match the key name. ColColumn, ColTyped and
    /// ColBecomes read V2 keys of the same name.
    /// </summary>
    public string ColRow => Of(Localisation.SetupImportStringKeys.CheckColRow);
    public string ColColumn => Of(Localisation.ProductsImportV2StringKeys.ColColumn);
    public string ColTyped => Of(Localisation.ProductsImportV2StringKeys.ColTyped);
    public string ColWrong => Of(Localisation.SetupImportStringKeys.CheckColWrong);
    public string ColFix => Of(Localisation.SetupImportStringKeys.CheckColFix);
    public string ColBecomes => Of(Localisation.ProductsImportV2StringKeys.ColBecomes);
    /// <summary>
    /// These are the download and warnings controls for rows found during the check.
    /// </summary>
    public string WarningsHide => Of(Localisation.ProductsImportV2StringKeys.WarningsHide);
    public string DownloadRows => Of(Localisation.ProductsImportV2StringKeys.DownloadRows);
    public string DownloadRowsHint => Of(Localisation.ProductsImportV2StringKeys.DownloadRowsHint);
    public string ModeHeading => Of(Localisation.ProductsImportV2StringKeys.ModeHeading);
    public string ModesName => Of(Localisation.ProductsImportV2StringKeys.ModesName);
    public string RunningDetail => Of(Localisation.ProductsImportV2StringKeys.RunningDetail);
    public string ReadingFile => Of(Localisation.ProductsImportV2StringKeys.ReadingFile);
    /// <summary>
    /// Filter panel wording comes as find, clear, select-all and name strings for categories and
    /// for brands, kept as parallel pairs.
    /// </summary>
    public string ProductsIntro => Of(Localisation.ProductsImportV2StringKeys.ProductsIntro);
    public string ProductsCategoriesHeading => Of(Localisation.ProductsImportV2StringKeys.ProductsCategoriesHeading);
    public string ProductsBrandsHeading => Of(Localisation.ProductsImportV2StringKeys.ProductsBrandsHeading);
    public string ProductsFindCategory => Of(Localisation.ProductsImportV2StringKeys.ProductsFindCategory);
    public string ProductsFindBrand => Of(Localisation.ProductsImportV2StringKeys.ProductsFindBrand);
    public string ProductsFindCategoryName => Of(Localisation.ProductsImportV2StringKeys.ProductsFindCategoryName);
    public string ProductsFindBrandName => Of(Localisation.ProductsImportV2StringKeys.ProductsFindBrandName);
    public string ProductsFindClear => Of(Localisation.ProductsImportV2StringKeys.ProductsFindClear);
    public string ProductsSelectAllCategories => Of(Localisation.ProductsImportV2StringKeys.ProductsSelectAllCategories);
    public string ProductsClearCategories => Of(Localisation.ProductsImportV2StringKeys.ProductsClearCategories);
    public string ProductsSelectAllBrands => Of(Localisation.ProductsImportV2StringKeys.ProductsSelectAllBrands);
    public string ProductsClearBrands => Of(Localisation.ProductsImportV2StringKeys.ProductsClearBrands);
    public string ProductsCategoriesName => Of(Localisation.ProductsImportV2StringKeys.ProductsCategoriesName);
    public string ProductsBrandsName => Of(Localisation.ProductsImportV2StringKeys.ProductsBrandsName);
    /// <summary>
    /// Wording for mapping names found in the file, with NamesNone for when there are none. It also
    /// supplies the headers for file value, row count and import-as.
    /// </summary>
    public string NamesIntro => Of(Localisation.ProductsImportV2StringKeys.NamesIntro);
    public string NamesNone => Of(Localisation.ProductsImportV2StringKeys.NamesNone);
    public string NamesColFile => Of(Localisation.ProductsImportV2StringKeys.NamesColFile);
    public string NamesColRows => Of(Localisation.ProductsImportV2StringKeys.NamesColRows);
    public string NamesColImportAs => Of(Localisation.ProductsImportV2StringKeys.NamesColImportAs);
    public string NamesAttributesHeading => Of(Localisation.ProductsImportV2StringKeys.NamesAttributesHeading);
    public string DetailsHeading => Of(Localisation.ProductsImportV2StringKeys.DetailsHeading);
    /// <summary>
    /// Wording for the finished step, including the substitutions download and the incomplete items
    /// view with its note.
    /// </summary>
    public string DoneColWhat => Of(Localisation.ProductsImportV2StringKeys.DoneColWhat);
    public string DoneDownloadSubstitutions => Of(Localisation.ProductsImportV2StringKeys.DoneDownloadSubstitutions);
    public string DoneViewIncomplete => Of(Localisation.ProductsImportV2StringKeys.DoneViewIncomplete);
    public string DoneIncompleteNote => Of(Localisation.ProductsImportV2StringKeys.DoneIncompleteNote);

    /// <summary>
    /// Every property passes through this single lookup path: the key goes to ILocaliser.Text and
    /// its result is returned unchanged, so any fallback for a missing translation is decided by
    /// the localiser.
    /// </summary>
    private string Of(ResourceKey key) => localiser.Text(key);
}
