using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// The change-group panel: a list of groups to choose from on the FormPanel shell,
/// with cancel and move buttons in the footer.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed partial class ChangeGroupPanel : UserControl
{
    /// <summary>The dialog's fixed width, in device-independent pixels.</summary>
    public const double DialogWidth = 560;

    /// <summary>
    /// The view model behind every binding in the markup, including the footer labels and key
    /// hints.
    /// </summary>
    private readonly ChangeGroupViewModel model;
    private bool focused;

    public ChangeGroupPanel(ChangeGroupViewModel model)
    {
        this.model = model;
        DataContext = model;
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => model.Cancel();

    /// <summary>
    /// The move button is enabled only while CanMove is true, so this runs only when the view model
    /// allows a move.
    /// </summary>
    private void OnMove(object? sender, RoutedEventArgs e) => model.ChangeAsync();
}
