/*
 * Builds, in code, the item templates the product page uses: one shows an item's Name, the other
 * lays out a pack row whose restore button reads its label and visibility from the list's own data
 * context rather than from the row's item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{

    internal static FuncDataTemplate<object> NameItemTemplate { get; } = new((_, _) => BuildNameItem());

    /// <summary>
    /// Not static because each row's button is wired to this view instance's OnRestorePack; every
    /// read of the property creates a new template.
    /// </summary>
    internal FuncDataTemplate<object> PackRowTemplate => new((_, _) => BuildPackRow());

    private static TextBlock BuildNameItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private Grid BuildPackRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            MinHeight = 40
        };

        var description = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("hint");
        grid.Children.Add(description);

        var restoreButton = new Button();
        // The Auto column sizes to the button, so the description takes the remaining width.
        Grid.SetColumn(restoreButton, 1);
        restoreButton.Classes.Add("secondary");
        restoreButton.Classes.Add("compact");
        restoreButton.Bind(ContentControl.ContentProperty, FromProductsViewModel("RestorePackLabel"));
        restoreButton.AddHandler(Button.ClickEvent, OnRestorePack, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        restoreButton.Bind(Visual.IsVisibleProperty, FromProductsViewModel("CanRestorePacks"));
        grid.Children.Add(restoreButton);

        return grid;
    }

    /// <summary>
    /// Binds to the DataContext of the nearest ItemsControl ancestor, so inside a row a name such
    /// as "CanRestorePacks" is read from the list's view model instead of the row item.
    /// </summary>
    private static Binding FromProductsViewModel(string property) =>
        new($"DataContext.{property}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };
}
