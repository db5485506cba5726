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
    public ImportExportPageView()
    {
        InitializeComponent();
    }

    private ImportExportPageViewModel? Model => DataContext as ImportExportPageViewModel;

    private void OnKeyDownBubbled(object sender, KeyEventArgs e)
    {
        // Escape is only claimed when no other handler took it and no modifier is held, so
        // shortcuts like Shift+Escape still reach other handlers.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Marks the key handled only when the wizard actually cancelled, so Escape keeps bubbling
        // to parent handlers when no wizard step is open.
        if (Model?.Flow.CancelWizard() == true)
        {
            e.Handled = true;
        }
    }

    private void OnChooseFile(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // Handlers are synchronous, so each started task is passed to Observe instead of
            // awaited; the click returns at once.
            ImportStepsView.Observe(ImportStepsView.ChooseFileAsync(this, model.Flow));
        }
    }

    private void OnDownloadTemplate(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            ImportStepsView.Observe(model.Flow.DownloadTemplateAsync());
        }
    }

    private void OnOpenProductImport(object sender, RoutedEventArgs e) => Model?.OpenProductImport();

    private void OnHistoryWhenClicked(object sender, RoutedEventArgs e) => Model?.ToggleHistoryOrder();

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // The Export button saves without opening the file afterwards.
            ImportStepsView.Observe(model.ExportAsync(openWhenDone: false));
        }
    }

    private void OnSaveAnyway(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            ImportStepsView.Observe(model.SaveAnywayAsync());
        }
    }

    /// <summary>
    /// Bridges the interchange layer to the platform save dialog, which needs a visual owner to
    /// open from.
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
            // Only PDF gets its own label here; CSV and every other format are labelled as XLSX.
            return RecordFiles.SaveAsync(
                owner,
                format,
                suggestedStem,
                format == TableExportFormat.Pdf ? words.FormatPdf : words.FormatXlsx,
                bytes,
                cancellationToken);
        }

        public Task<string?> SaveProducedAsync(
            TableExportFormat format,
            string suggestedStem,
            Func<CancellationToken, Task<byte[]>> produce,
            CancellationToken cancellationToken)
        {
            // Any format other than PDF or CSV gets the XLSX label.
            var formatName = format switch
            {
                TableExportFormat.Pdf => words.FormatPdf,
                TableExportFormat.Csv => words.FormatCsv,
                _ => words.FormatXlsx,
            };

            return RecordFiles.SaveProducedAsync(owner, format, suggestedStem, formatName,
                produce, cancellationToken);
        }
    }
}
