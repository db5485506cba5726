/*
 * Exposes the fixed texts of the Import/Export page as read-only properties. Each property passes
 * one resource key to the private Of helper, which asks the injected localiser for the text.
 * Nothing is stored, so every read returns whatever the localiser gives at that moment. The
 * properties fall into groups for the import landing, the export choices, the history table and
 * the import steps.
 */
using System;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The fixed words of the Import/Export page, its import flow and its file picker (titles and file-type names), read
/// through the localiser each time so a language change shows at once.
/// </summary>
public sealed class ImportExportWords(ILocaliser localiser)
{
    /// <summary>
    /// A null localiser is rejected here, which lets every getter call it later without a check. A
    /// missing localiser therefore throws ArgumentNullException at construction rather than on the
    /// first read.
    /// </summary>
    private readonly ILocaliser localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));

    /// <summary>
    /// Several property names differ from their keys, for example StepOneTitle reads GoodAddsLead
    /// and HistorySubject reads HistoryColWhat. When renaming a key or a property, check the other
    /// side by hand.
    /// </summary>
    public string ImportTitle => Of(SetupImportStringKeys.LandingHeading);
    public string ImportTilesName => Of(SetupImportStringKeys.ListsName);
    public string ChooseFile => Of(SetupImportStringKeys.LandingChoose);
    public string DownloadTemplate => Of(SetupImportStringKeys.LandingTemplate);
    public string HowItWorksTitle => Of(SetupImportStringKeys.GoodHeading);
    public string StepOneTitle => Of(SetupImportStringKeys.GoodAddsLead);
    public string StepOneText => Of(SetupImportStringKeys.GoodAddsText);
    public string StepTwoTitle => Of(SetupImportStringKeys.GoodAllLead);
    public string StepTwoText => Of(SetupImportStringKeys.GoodAllText);
    public string StepThreeTitle => Of(SetupImportStringKeys.GoodCsvLead);
    public string StepThreeText => Of(SetupImportStringKeys.GoodCsvText);
    public string ProductImportHint => Of(SetupImportStringKeys.ProductsMoved);
    public string OpenProductImport => Of(SetupImportStringKeys.ProductsMovedLink);
    public string SkippedNotChanged => Of(SetupImportStringKeys.SkippedNotChanged);

    public string ExportWhatTitle => Of(SetupImportStringKeys.ExportListHeading);
    public string ExportTilesName => Of(SetupImportStringKeys.ExportListsName);
    public string ExportFormatTitle => Of(SetupImportStringKeys.ExportFormatHeading);
    public string ExportFormatName => Of(SetupImportStringKeys.ExportFormatsName);
    public string ExportHint => Of(SetupImportStringKeys.ExportFormatHint);
    public string SaveAnyway => Of(SetupImportStringKeys.ExportSaveAnyway);
    /// <summary>
    /// These are the shown names of the three export formats.
    /// </summary>
    public string FormatXlsx => Of(SetupImportStringKeys.FormatXlsx);
    public string FormatCsv => Of(SetupImportStringKeys.FormatCsv);
    public string FormatPdf => Of(SetupImportStringKeys.FormatPdf);

    /// <summary>
    /// These are the history table's column headings, plus the text shown when there is no history.
    /// </summary>
    public string HistoryHint => Of(SetupImportStringKeys.HistoryNote);
    public string HistoryFilterName => Of(SetupImportStringKeys.HistoryFiltersName);
    public string HistoryWhen => Of(SetupImportStringKeys.HistoryColWhen);
    public string HistorySubject => Of(SetupImportStringKeys.HistoryColWhat);
    public string HistoryDetail => Of(SetupImportStringKeys.HistoryColHow);
    public string HistoryBy => Of(SetupImportStringKeys.HistoryColBy);
    public string HistoryEmpty => Of(SetupImportStringKeys.HistoryEmpty);

    // The import steps' own headings.
    public string FileHeading => Of(SetupImportStringKeys.FileHeading);
    public string FileHeaderNote => Of(SetupImportStringKeys.FileHeaderNote);
    public string FileAnother => Of(SetupImportStringKeys.FileAnother);
    public string MatchIntro => Of(SetupImportStringKeys.MatchIntro);
    public string CheckReady => Of(SetupImportStringKeys.CheckReady);
    public string CheckFix => Of(SetupImportStringKeys.CheckFix);
    public string CheckSkip => Of(SetupImportStringKeys.CheckSkip);
    public string CheckProblemsHeading => Of(SetupImportStringKeys.CheckProblemsHeading);

    /// <summary>
    /// This is the only lookup point and nothing is cached, so each getter asks the localiser
    /// again. A new language appears only when a binding reads the property again.
    /// </summary>
    private string Of(ResourceKey key) => localiser.Text(key);
}
