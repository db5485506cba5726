using Avalonia.Controls;
using Avalonia.Input;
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
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Enter moves, as the Move button's key shows; Escape is the form's own dismiss.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && e.Source is not Button && model.CanMove)
        {
            e.Handled = true;
            _ = model.ChangeAsync();
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => model.Cancel();

    /// <summary>
    /// The move button is enabled only while CanMove is true, so this runs only when the view model
    /// allows a move.
    /// </summary>
    private void OnMove(object? sender, RoutedEventArgs e) => model.ChangeAsync();
}
