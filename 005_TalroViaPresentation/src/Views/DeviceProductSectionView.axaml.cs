/*
 * Button handlers for one device product section: folding goes to the section's own view model,
 * while adding a variant or removing the section goes to the enclosing AddSerialsView's view
 * model, passing this section.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.InventoryOperations)]
public sealed partial class DeviceProductSectionView : UserControl
{
    public DeviceProductSectionView()
    {
        InitializeComponent();
    }

    private DeviceProductSectionViewModel? Section => DataContext as DeviceProductSectionViewModel;

    /// <summary>
    /// Looked up on every use by walking the visual tree, so it is null when the view is not inside
    /// an AddSerialsView.
    /// </summary>
    private AddSerialsViewModel? Page => this.FindAncestorOfType<AddSerialsView>()?.DataContext as AddSerialsViewModel;

    private void OnFold(object? sender, RoutedEventArgs e)
    {
        Section?.ToggleFold();
    }

    private void OnAnotherVariant(object? sender, RoutedEventArgs e)
    {
        if (Section is { } section)
        {
            // With no page found, the click does nothing.
            Page?.AddGroup(section);
        }
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (Section is { } section)
        {
            Page?.RequestRemoveSection(section);
        }
    }
}
