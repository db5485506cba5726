/*
 * Implements IImportExportFiles inside the import/export page view, so that saves go through
 * RecordFiles. Each method picks a display label for the export format from the word set. It then
 * passes the owning control, suggested stem and label to RecordFiles, together with either
 * finished bytes or a producer callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalroVia.Application.Interchange;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.ImportExport)]
public sealed partial class ImportExportPageView : UserControl
{

    /// <summary>
    /// Keeps only the control and word set given at construction, and every save uses both.
    /// </summary>
    private sealed class PlatformFiles : IImportExportFiles
    {
        private readonly Control owner;
        private readonly ImportExportWords words;

        public PlatformFiles(Control owner, ImportExportWords words)
        {
            this.owner = owner;
            this.words = words;
        }

        public Task<bool> SaveAsync(TableExportFormat format, string suggestedStem, byte[] bytes,
            CancellationToken cancellationToken)
        {
            // PDF and CSV get their own labels here; every other format is labelled as XLSX.
            return RecordFiles.SaveAsync(
                owner,
                format,
                suggestedStem,
                format == TableExportFormat.Pdf ? words.FormatPdf
                    : format == TableExportFormat.Csv ? words.FormatCsv : words.FormatXlsx,
                bytes,
                cancellationToken);
        }

        public Task<string?> SaveProducedAsync(
            TableExportFormat format,
            string suggestedStem,
            Func<CancellationToken, Task<byte[]>> produce,
            CancellationToken cancellationToken)
        {
            // Uses the same label choice as SaveAsync, so a format gets the same name on either
            // save path.
            var formatName = format switch
            {
                TableExportFormat.Pdf => words.FormatPdf,
                TableExportFormat.Csv => words.FormatCsv,
                _ => words.FormatXlsx,
            };

            // This method never calls produce itself. It hands the callback and the token to
            // RecordFiles.
            return RecordFiles.SaveProducedAsync(owner, format, suggestedStem, formatName,
                produce, cancellationToken);
        }
    }
}
