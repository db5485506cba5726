/*
 * Connects an import/export page's controls to its view model. The main constructor makes the
 * model the data context, gives it a PlatformFiles built from this control and the model's Words,
 * and listens for bubbled key presses. Click handlers forward to the model or its Flow, and async
 * calls are handed to ImportStepsView.Observe rather than awaited.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Views;

public sealed partial class ImportExportPageView : UserControl
{
    public ImportExportPageView(ImportExportPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.AttachFiles(new PlatformFiles(this, viewModel.Words));
        // Bubble routing lets child controls see Escape first, and the handler ignores keys
        // already marked handled.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// DataContext stays unset here, so Model is null and every handler does nothing until a model
    /// is assigned.
    /// </summary>
    public ImportExportPageView()
    {
        InitializeComponent();
    }

    private ImportExportPageViewModel? Model => DataContext as ImportExportPageViewModel;

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Escape with any modifier is ignored, and the key is marked handled only when
        // CancelWizard returns true; otherwise it keeps bubbling to ancestors.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None &&
            Model is { } m && m.Flow.CancelWizard())
        {
            e.Handled = true;
        }
    }

    private void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) ImportStepsView.Observe(ImportStepsView.ChooseFileAsync(this, m.Flow));
    }

    private void OnDownloadTemplate(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) ImportStepsView.Observe(m.Flow.DownloadTemplateAsync());
    }

    private void OnOpenProductImport(object? sender, RoutedEventArgs e) => Model?.OpenProductImport();

    private void OnHistoryWhenClicked(object? sender, RoutedEventArgs e) => Model?.ToggleHistoryOrder();

    private void OnExport(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) ImportStepsView.Observe(m.ExportAsync(false));
    }

    private void OnSaveAnyway(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) ImportStepsView.Observe(m.SaveAnywayAsync());
    }
}
