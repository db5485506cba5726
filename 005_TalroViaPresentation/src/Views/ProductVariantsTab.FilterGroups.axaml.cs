/*
 * Builds the option-group filter rows in code: the row template calls BuildFilterGroupRow for each
 * group object, and each row's chip list calls BuildValueChip for each chip. Every value comes
 * from string-path bindings against the DataContext Avalonia assigns, so a group must expose
 * GroupName, IsAllSelected, AllLabel and Chips, and a chip Label and IsSelected.
 */
#pragma warning disable IL2026,IL3050
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Pro-edition variants panel. Each option group is rendered as a row
/// with its name, an all-values toggle and a wrapping list of value chips.
/// </summary>
public sealed partial class ProductVariantsTab : UserControl
{
    /// <summary>
    /// Row template for one option group in the variant filter.
    /// </summary>
    private static readonly FuncDataTemplate<object> FilterGroupRowTemplate =
        new((_, _) => BuildFilterGroupRow());

    /// <summary>
    /// Panel that stacks the option-group rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> FilterGroupsPanelTemplate =
        new(() => new StackPanel());

    private static Control BuildFilterGroupRow()
    {
        // Column 0 is fixed at 120 pixels so names line up across rows, column 1 fits the toggle,
        // and the star column gets the remaining width, which gives the WrapPanel a limit to wrap
        // against.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };

        // Long names end in an ellipsis instead of widening column 0; the 7-pixel top margin moves
        // the text down beside the top-aligned toggles.
        var groupName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 8, 0)
        };
        Grid.SetColumn(groupName, 0);
        groupName.Bind(TextBlock.TextProperty, new Binding("GroupName"));
        grid.Children.Add(groupName);

        var allToggle = new ToggleButton
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(allToggle, 1);
        // Sharing the value-chip class makes the all toggle pick up the same styles as the value
        // chips.
        allToggle.Classes.Add("value-chip");
        // Two-way, so clicking writes IsAllSelected back to the group; this view never changes the
        // chips itself.
        allToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAllSelected") { Mode = BindingMode.TwoWay });
        allToggle.Bind(ContentControl.ContentProperty, new Binding("AllLabel"));
        grid.Children.Add(allToggle);

        // The typed template expects each item in Chips to be a VariantFilterChipViewModel.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<VariantFilterChipViewModel>((_, _) => BuildValueChip())
        };
        Grid.SetColumn(chips, 2);
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        grid.Children.Add(chips);

        return grid;
    }

    private static Control BuildValueChip()
    {
        var chip = new ToggleButton();
        chip.Classes.Add("value-chip");
        // Two-way, so each click sets IsSelected on that chip's view model.
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The label also serves as the accessible name, so assistive tools announce the chip by
        // its value.
        chip.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        return chip;
    }
}
