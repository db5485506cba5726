using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Bulk import wizard. File choice comes first; the wizard takes over
/// from there.
/// </summary>
[EditionFeature(Feature.SpreadsheetImport)]
public sealed partial class ImportStepsView : UserControl
{
    public ImportStepsView() => InitializeComponent();

    private ImportFlowViewModel? Model => DataContext as ImportFlowViewModel;

    /// <summary>Runs the awaited work behind the view's Observe policy.</summary>
    internal static void Observe(Task running) => ViewTasks.Observe(running, "/_/src/Presentation/Features/Interchange/ImportStepsView.axaml.cs");

    /// <summary>
    /// Opens the storage picker and hands the chosen file's text to the
    /// wizard. Reading through <c>OpenReadAsync</c> keeps the view away
    /// from local paths.
    /// </summary>
    internal static async Task ChooseFileAsync(Control owner, ImportFlowViewModel model)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(model);

        var top = TopLevel.GetTopLevel(owner);
        // With no TopLevel, the view is not in a window and has no picker.
        if (top is null) return;

        // ConfigureAwait(true) keeps each continuation on the UI thread, where the model is
        // updated.
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = model.Words.LandingChoose,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(model.Words.FormatCsv) { Patterns = ["*.csv", "*.txt"] },
                FilePickerFileTypes.All
            ]
        }).ConfigureAwait(true);
        // An empty result means the picker was cancelled, so the model is left untouched.
        if (picked.Count == 0) return;
        var file = picked[0];

        // The read is wrapped in a delegate, so the model decides when the file is opened. The
        // stream and reader are disposed as soon as the text is returned.
        await model.ChooseFileAsync(file.Name, async () =>
        {
            await using var stream = await file.OpenReadAsync().ConfigureAwait(true);
            // StreamReader defaults to UTF-8 and switches encoding when the file starts with a
            // byte-order mark.
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync().ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private void OnChooseFile(object sender, RoutedEventArgs e)
    {
        // Event handlers cannot await, so the task goes to Observe instead.
        if (Model is { } m) Observe(ChooseFileAsync(this, m));
    }

    private void OnLeaveWizard(object sender, RoutedEventArgs e) => Model?.CancelWizard();

    private void OnOutcomePrimary(object sender, RoutedEventArgs e) => Model?.FinishOutcome();

    private void OnOutcomeSecondary(object sender, RoutedEventArgs e)
    {
        if (Model is not { } m) return;
        // Another file replaces the one just imported — the same wizard
        // instance goes around again.
        m.FinishOutcome();
        Observe(ChooseFileAsync(this, m));
    }
}
