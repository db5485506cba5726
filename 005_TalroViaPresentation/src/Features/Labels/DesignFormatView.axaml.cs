/*
 * Code-behind for the label design format view, gated by the label stickers edition feature, whose
 * change-paper handler steps the designs page model back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
namespace TalroVia.Presentation.Features.Labels;

[EditionFeature(Feature.LabelStickers)]
public sealed partial class DesignFormatView : UserControl
{
    public DesignFormatView() => InitializeComponent();
    /// <summary>
    /// Null when the DataContext is not a DesignsPageViewModel, so the handler then does nothing.
    /// </summary>
    private DesignsPageViewModel? Model => DataContext as DesignsPageViewModel;

    /// <summary>Focus lands on the chosen format, else the first one.</summary>
    public void FocusDefault() => DesignsFocus.Items(Formats);
    private void OnChangePaper(object? sender, RoutedEventArgs e) => Model?.Back();
}
