/*
 * Builds, in code rather than markup, one row card for a line on the returns page. ReturnLineRow
 * is a Border holding a five-column grid, and every control in it binds by property name, with no
 * explicit source. Those bindings therefore resolve against the row's inherited DataContext, which
 * must be a LineItemRowViewModel for them to find their properties. User actions leave the row in
 * only two ways: the two-way reason selection and the three bound commands.
 */
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using FluentIcons.Common;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Setup;

public sealed class ReturnsPageView : UserControl
{
    // Row card: product name with reversed-tax pill, reason dropdown,
    // then delete, restock and damaged buttons.
    private sealed class ReturnLineRow : Border
    {
        public ReturnLineRow(ReturnsPageViewModel.LineItemRowViewModel row)
        {
            Classes.Add("reason-row");
            // BindClass adds the "fresh" style class while Fresh is true and removes it when Fresh
            // turns false, so styles keyed on "reason-row.fresh" follow the view model.
            this.BindClass("fresh",
                new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.Fresh)),
                null);

            // The fixed columns take 188 + 3 × 40 = 308 pixels, plus four 8-pixel gaps, 340 in
            // all. A 600-pixel row therefore leaves 260 pixels for the product column.
            var grid = new Grid { ColumnSpacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(188, GridUnitType.Pixel),
                new ColumnDefinition(40, GridUnitType.Pixel),
                new ColumnDefinition(40, GridUnitType.Pixel),
                new ColumnDefinition(40, GridUnitType.Pixel)
            };

            // The name takes the star column and the pill takes Auto, so the pill keeps its
            // natural width and a long name is cut short first.
            var productGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            // CharacterEllipsis makes an overlong name end in "…" instead of pushing the pill out
            // of its column.
            var name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.Name)));
            Grid.SetColumn(name, 0);

            // Reversed tax pill, shown with the same flag that marks the row as fresh.
            var taxPill = new StatusPill { Tone = StatusTone.Info, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            taxPill.Bind(StatusPill.TextProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.ReversedTaxLabel)));
            taxPill.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.Fresh)));
            Grid.SetColumn(taxPill, 1);

            productGrid.Children.Add(name);
            productGrid.Children.Add(taxPill);
            Grid.SetColumn(productGrid, 0);

            // The item template is fetched once, here, from the application's resources.
            // Application.Current must be set, or this line throws, so rows can only be built
            // while the app is running.
            var reason = new ComboBox
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                ItemTemplate = (Avalonia.Controls.Templates.IDataTemplate)Avalonia.Application.Current!.FindResource("GoesChoiceTemplate")!
            };
            // Height comes from a resource observable, so it follows later changes to
            // "BrarivanControlHeightDense" instead of being copied once.
            reason.Bind(HeightProperty, reason.GetResourceObservable("BrarivanControlHeightDense"));
            // ItemsSource is bound before SelectedItem, so the options list is in place when the
            // selected Reason is matched against it.
            reason.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.ReasonOptions)));
            // TwoWay mode writes the user's choice back to Reason, and also moves the selection
            // when the view model changes Reason.
            reason.Bind(SelectingItemsControl.SelectedItemProperty,
                new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.Reason)) { Mode = Avalonia.Data.BindingMode.TwoWay });
            // Screen readers get ReasonAutomationName, because the ComboBox shows only the chosen
            // item, not a label.
            reason.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.ReasonAutomationName)));
            Grid.SetColumn(reason, 1);

            // The delete button has only an icon, so DeleteToolTip serves as both its accessible
            // name and its tooltip.
            var btn = new Button { Classes = { "icon", "compact" } };
            btn.Bind(Button.CommandProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.RemoveCommand)));
            btn.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.DeleteToolTip)));
            btn.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.DeleteToolTip)));
            var deleteIcon = new FluentIcons.Avalonia.SymbolIcon { Symbol = Symbol.Delete };
            // Icon size follows the "BrarivanIconInline" resource live, like the dropdown height.
            // The same binding is repeated for each icon.
            deleteIcon.Bind(FluentIcons.Avalonia.SymbolIcon.FontSizeProperty, deleteIcon.GetResourceObservable("BrarivanIconInline"));
            btn.Content = deleteIcon;
            Grid.SetColumn(btn, 2);

            // Restock toggle: puts the returned product back on the shelf.
            var restockBtn = new Button { Classes = { "icon", "compact" } };
            // The command comes from the view model, so its CanExecute state also enables or
            // disables this button.
            restockBtn.Bind(Button.CommandProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.ToggleRestockCommand)));
            restockBtn.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.RestockToolTip)));
            restockBtn.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.RestockToolTip)));
            var restockIcon = new FluentIcons.Avalonia.SymbolIcon { Symbol = Symbol.Box };
            restockIcon.Bind(FluentIcons.Avalonia.SymbolIcon.FontSizeProperty, restockIcon.GetResourceObservable("BrarivanIconInline"));
            restockBtn.Content = restockIcon;
            Grid.SetColumn(restockBtn, 3);

            // Damaged toggle for defective goods.
            var damagedBtn = new Button { Classes = { "icon", "compact" } };
            // This button is built like the restock button, but with its own command, tooltip and
            // icon.
            damagedBtn.Bind(Button.CommandProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.ToggleDamageCommand)));
            damagedBtn.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.DamagedToolTip)));
            damagedBtn.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(nameof(ReturnsPageViewModel.LineItemRowViewModel.DamagedToolTip)));
            var damagedIcon = new FluentIcons.Avalonia.SymbolIcon { Symbol = Symbol.Toolbox };
            damagedIcon.Bind(FluentIcons.Avalonia.SymbolIcon.FontSizeProperty, damagedIcon.GetResourceObservable("BrarivanIconInline"));
            damagedBtn.Content = damagedIcon;
            Grid.SetColumn(damagedBtn, 4);

            // The grid columns come from the Grid.SetColumn calls above, not from this add order.
            // The order only decides which control draws on top if two ever overlap.
            grid.Children.Add(productGrid);
            grid.Children.Add(reason);
            grid.Children.Add(btn);
            grid.Children.Add(restockBtn);
            grid.Children.Add(damagedBtn);

            // A Border holds a single child, so the grid is the whole content of the card.
            Child = grid;
        }
    }
}
