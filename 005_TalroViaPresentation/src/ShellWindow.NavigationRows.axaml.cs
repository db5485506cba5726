/*
 * Builds in code the visual for one navigation list row. It is a two-column grid whose label and
 * badge bind to the row's data context, plus two thin bars at the left edge that show while the
 * enclosing ListBoxItem is hovered or selected. BuildNavigationRow assembles the grid, its name
 * scope, the label and the badge, and calls CreateIndicator once for each bar. Sizes, brushes and
 * radii come from resource observables, so they follow the resources in scope where the row is
 * attached.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the navigation row; its data context should supply Label, BadgeText, HasBadge,
    /// BadgeToolTip and AccessibleName.
    /// </summary>
    internal static Control BuildNavigationRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 24,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each row gets its own name scope, so "RowBadge" is registered once per row and repeated
        // rows in one list do not clash on the name.
        var scope = new NameScope();
        NameScope.SetNameScope(row, scope);
        row.Bind(ToolTip.TipProperty, new Binding("BadgeToolTip"));
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        // Both bars sit in column 0 and are added before the label, so they draw beneath it. When
        // an item is hovered and selected, both show, and the selected bar, added later, draws on
        // top.
        row.Children.Add(CreateIndicator("BrarivanBrandEdgeBrush", "IsPointerOver"));
        row.Children.Add(CreateIndicator("BrarivanBrandBrush", "IsSelected"));

        var label = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 0);
        label.Classes.Add("row-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontBodySmall"));
        row.Children.Add(label);

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.Bind(TextBlock.FontSizeProperty, badgeText.GetResourceObservable("BrarivanFontMicro"));
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("BrandOnPrimaryBrush"));

        var badge = new Border
        {
            Name = "RowBadge",
            IsHitTestVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 16,
            Height = 16,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };
        Grid.SetColumn(badge, 1);
        scope.Register("RowBadge", badge);
        // The badge is visible only while HasBadge is true. Because column 1 is Auto, a hidden
        // badge takes no width and the label can use the full row.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        badge.Bind(Border.CornerRadiusProperty, badge.GetResourceObservable("BrarivanRadiusPanel"));
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BrarivanBrandBrush"));
        // The Raw view keeps the badge out of the automation tree, leaving the row's bound
        // AccessibleName as what assistive tools read.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        row.Children.Add(badge);

        return row;
    }

    /// <summary>
    /// Returns a 3×24 bar that the -14 left margin pushes outside the row's left bounds. Its
    /// visibility follows the boolean property named by itemStatePath on the nearest ListBoxItem
    /// ancestor, so it resolves only after the row is placed inside a ListBoxItem.
    /// </summary>
    private static Border CreateIndicator(string brushKey, string itemStatePath)
    {
        var indicator = new Border
        {
            Width = 3,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-14, 0, 0, 0),
            IsHitTestVisible = false
        };
        Grid.SetColumn(indicator, 0);
        indicator.Bind(Border.CornerRadiusProperty, indicator.GetResourceObservable("BrarivanRadiusFlat"));
        indicator.Bind(Border.BackgroundProperty, indicator.GetResourceObservable(brushKey));
        indicator.Bind(Visual.IsVisibleProperty, new Binding(itemStatePath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBoxItem)
            }
        });
        return indicator;
    }
}
