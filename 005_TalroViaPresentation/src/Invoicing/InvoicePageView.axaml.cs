using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// The invoice page: parts · preview · design section · bottom bar (Cancel / save name / browse
/// folder / Save as PDF). The layout composer supplies the design section.
/// </summary>
[EditionFeature(Feature.Invoicing)]
public sealed partial class InvoicePageView : UserControl
{
    /// <param name="viewModel">The page ViewModel (Cancel/Save are page actions).</param>
    /// <param name="designSection">A layout composer's section — required, it fills the page's
    /// design slot.</param>
    public InvoicePageView(InvoicePageViewModel viewModel, Control designSection, Control? compareView = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(designSection);
        DataContext = viewModel;
        DesignSection = designSection;
        CompareView = compareView;
    }

    /// <summary>XAML loader target / design-time constructor.</summary>
    public InvoicePageView()
    {
        // Must run before the parameterised constructor body, since the slot setters look up
        // controls that only exist once the markup is loaded.
        InitializeComponent();
    }

    /// <summary>
    /// The layout composer's design section, held in the page's design slot; null until the caller
    /// supplies it.
    /// </summary>
    public Control? DesignSection
    {
        // Reads the slot's current content on every access, so anything else placed in the slot is
        // seen here too; a non-Control content reads as null.
        get => Slot("DesignSlot").Content as Control;
        set => Slot("DesignSlot").Content = value;
    }

    /// <summary>
    /// The composer's compare view, held in the page's compare slot; null until the caller
    /// supplies it.
    /// </summary>
    public Control? CompareView
    {
        get => Slot("CompareSlot").Content as Control;
        set => Slot("CompareSlot").Content = value;
    }

    /// <summary>
    /// Null when the page was built by the parameterless constructor or the DataContext was
    /// replaced; every handler then does nothing.
    /// </summary>
    private InvoicePageViewModel? Model => DataContext as InvoicePageViewModel;

    /// <summary>
    /// Throws rather than returning null, so a renamed or removed slot in the markup fails loudly
    /// on first use instead of silently dropping the section.
    /// </summary>
    private ContentControl Slot(string name) =>
        this.FindControl<ContentControl>(name) ?? throw new InvalidOperationException($"{name} is missing from the page's markup.");

    /// <summary>
    /// Async work started from the handlers below is passed here instead of being awaited.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);

    // ---- Bottom bar actions: browse folder / sample PDF / cancel / save ----

    private async void OnBrowseFolder(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        var toplevel = TopLevel.GetTopLevel(this);
        if (toplevel is null) return;
        try
        {
            var picked = await toplevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = model.FolderBoxName, AllowMultiple = false })
                .ConfigureAwait(true);
            // An empty result means the user dismissed the picker, which leaves the current folder
            // unchanged.
            if (picked.Count == 1)
            {
                // Folders without a local file-system path yield null or empty and are ignored.
                string? path = picked[0].TryGetLocalPath();
                if (!string.IsNullOrEmpty(path))
                    model.SaveFolder = path;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Best-effort: no storage provider or the dialog failed — the path box stays editable.
        }
    }

    private void OnSamplePdf(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            Observe(model.OpenSampleAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            Observe(model.SaveAsync());
    }

    /// <summary>The Save key shown on the Save button does what the button does.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || Model is not { } model || !model.PageKeys.Matches(SalesCommand.PageSave, e))
            return;
        e.Handled = true;
        if (model.CanSave)
            Observe(model.SaveAsync());
    }
}
