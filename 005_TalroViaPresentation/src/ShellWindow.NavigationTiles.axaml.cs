/*
 * Builds in code the data templates the shell window uses: one turns a sign-in view model into its
 * view, and one draws each navigation item as a tile. The tile template makes a grid per item, and
 * its children bind to the item's properties and to named theme resources. Selection styling is
 * not read from the item. It comes from the enclosing list box item through a relative-source
 * binding, sometimes passed through a converter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// The predicate accepts only sign-in view models, so the builder's null branch is never
    /// reached through this template.
    /// </summary>
    private static readonly FuncDataTemplate SignInTemplate = new FuncDataTemplate(
        data => data is SignInViewModel,
        (data, _) => data is SignInViewModel viewModel ? new SignInView(viewModel) : null);

    private static readonly FuncDataTemplate<NavigationItemViewModel> NavigationTileTemplate =
        new FuncDataTemplate<NavigationItemViewModel>((_, scope) => BuildNavigationTile(scope));

    /// <summary>
    /// Finds the nearest ListBoxItem ancestor and binds to its IsSelected. With a null converter
    /// the raw bool is used, as for the marker's visibility. With a converter the bool is mapped to
    /// the target's value, as for the icon stroke and the label colour.
    /// </summary>
    private static Binding SelectedItemBinding(IValueConverter? converter) =>
        new Binding(nameof(ListBoxItem.IsSelected))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) },
            Converter = converter
        };

    /// <summary>
    /// Bindings without a source resolve against the tile's DataContext, the item the template is
    /// applied to. The scope is the name scope of this template instance.
    /// </summary>
    private static Control BuildNavigationTile(INameScope scope)
    {
        var tile = new Grid();
        tile.Bind(AutomationProperties.NameProperty, new Binding(nameof(NavigationItemViewModel.AccessibleName)));
        tile.Bind(ToolTip.TipProperty, new Binding(nameof(NavigationItemViewModel.BadgeToolTip)));

        // The left margin of -6 moves the 3-wide bar 6 units left of the grid's left edge.
        var selectionMarker = new Border
        {
            Width = 3,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-6, 0, 0, 0)
        };
        // Resource observables resolve again when resources change, so a theme swap restyles the
        // tile without rebuilding it.
        selectionMarker.Bind(Border.CornerRadiusProperty, selectionMarker.GetResourceObservable("BrarivanRadiusNotice"));
        selectionMarker.Bind(Border.BackgroundProperty, selectionMarker.GetResourceObservable("BrarivanBrandBrush"));
        selectionMarker.Bind(Visual.IsVisibleProperty, SelectedItemBinding(null));
        tile.Children.Add(selectionMarker);

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        tile.Children.Add(content);

        var icon = new Viewbox { HorizontalAlignment = HorizontalAlignment.Center };
        icon.Bind(Layoutable.WidthProperty, icon.GetResourceObservable("BrarivanIconNavigation"));
        icon.Bind(Layoutable.HeightProperty, icon.GetResourceObservable("BrarivanIconNavigation"));
        content.Children.Add(icon);

        var glyph = new Path
        {
            Margin = new Thickness(1),
            StrokeThickness = 1.75,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        glyph.Bind(Path.DataProperty, new Binding(nameof(NavigationItemViewModel.IconGeometry)));
        glyph.Bind(Shape.StrokeProperty, SelectedItemBinding(NavigationTileBrushes.Icon));
        icon.Child = glyph;

        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(NavigationItemViewModel.Label)));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontMicro"));
        label.Bind(TextBlock.ForegroundProperty, SelectedItemBinding(NavigationTileBrushes.Label));
        content.Children.Add(label);

        // Centre alignment plus a left margin of 28 moves the badge right of centre near the top.
        // Because MinWidth equals Height, short text keeps a 16 by 16 shape and longer text widens
        // it.
        var badge = new Border
        {
            Name = "TileBadge",
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(28, 2, 0, 0),
            MinWidth = 16,
            Height = 16,
            Padding = new Thickness(4, 0, 4, 0)
        };
        // Registering the badge makes it findable by the name TileBadge within this tile's scope.
        scope.Register("TileBadge", badge);
        // Only HasBadge hides the badge, and the text binding stays active either way.
        badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(NavigationItemViewModel.HasBadge)));
        badge.Bind(Border.CornerRadiusProperty, badge.GetResourceObservable("BrarivanRadiusPanel"));
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BrarivanBrandBrush"));
        // A raw accessibility view keeps the badge out of the automation tree, so the tile's
        // AccessibleName is what assistive tools read. Without hit testing, clicks on the badge go
        // to the tile.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        tile.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding(nameof(NavigationItemViewModel.BadgeText)));
        badgeText.Bind(TextBlock.FontSizeProperty, badgeText.GetResourceObservable("BrarivanFontMicro"));
        // The text uses the on-primary brush so it stands out against the brand-brush background.
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("BrandOnPrimaryBrush"));
        badge.Child = badgeText;

        return tile;
    }
}
