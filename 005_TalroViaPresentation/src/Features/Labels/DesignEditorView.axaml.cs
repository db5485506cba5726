/*
 * Code-behind for the label design editor, where each button handler forwards to the
 * DesignsPageViewModel taken from DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Label design editor with a live preview drawn by LabelPictureBox.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed partial class DesignEditorView : UserControl
{
    public DesignEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read on every call, so it follows DataContext changes; it is null when DataContext is unset
    /// or of another type, and the handlers then do nothing.
    /// </summary>
    private DesignsPageViewModel? Model => DataContext as DesignsPageViewModel;

    /// <summary>
    /// Back and Cancel both take the same RequestLeave path.
    /// </summary>
    private void OnBackToDesigns(object? sender, RoutedEventArgs e) => Model?.RequestLeave();
    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.RequestLeave();
    private void OnSave(object? sender, RoutedEventArgs e) => Model?.SaveEditorAsync();
    private void OnChangePaper(object? sender, RoutedEventArgs e) => Model?.ChangePaper();
    private void OnChangeFormat(object? sender, RoutedEventArgs e) => Model?.ChangeFormatAsync();

    /// <summary>
    /// Acts on the page model's Editor rather than on the page model itself.
    /// </summary>
    private void OnUseSku(object? sender, RoutedEventArgs e)
        => Model?.Editor.UseSku();
}
