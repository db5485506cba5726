using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using TalroVia.Presentation.Features.Labels;

namespace TalroVia.Presentation.Desktop.Features.Labels;

/// <summary>Designs page: New/Used filterable grid of label designs.</summary>
public partial class DesignsPage : UserControl
{
    public DesignsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Moves keyboard focus to the first enabled menu item when the card's
    /// context menu opens.
    /// </summary>
    private void CardCog_OnClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.ContextMenu is { } menu)
        {
            // Removing the handler before adding it keeps one subscription per menu, however often
            // the cog is clicked.
            menu.Opened -= OnCardMenuOpened;
            menu.Opened += OnCardMenuOpened;
        }
    }

    private void OnCardMenuOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // Separators are skipped because only enabled MenuItems qualify; focus goes to the first
        // one in logical order.
        foreach (var item in menu.GetLogicalDescendants())
        {
            if (item is MenuItem { IsEnabled: true } menuItem)
            {
                menuItem.Focus();
                break;
            }
        }
    }

    /// <summary>
    /// Outlines the Name field in the danger colour when it is left blank.
    /// </summary>
    private void NameEntry_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        // A name of only whitespace counts as blank, since it is trimmed before the length test.
        if (DataContext is not DesignsPageViewModel page)
        {
            return;
        }

        // The border is set here when blank and restored to its default once a name is entered.
        if (this.FindControl<TextBox>("NameEntry") is { } entry)
        {
            if (page.AddSize.Name.Trim().Length > 0)
            {
                entry.ClearValue(TextBox.BorderBrushProperty);
            }
            else
            {
                entry.BorderBrush = (IBrush?)Resources["DangerBorder"];
            }
        }
    }
}
