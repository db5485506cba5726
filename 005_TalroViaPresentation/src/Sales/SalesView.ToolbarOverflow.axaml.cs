/*
 * Creates the visual tree for one toolbar overflow entry in code: a Panel holding an action button
 * with a label and shortcut keycap, plus a count badge. Every changing value comes from bindings
 * with no explicit source, so they resolve against the DataContext the row gets.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    // ── Toolbar overflow row ─────────────────────────────────────────────────

    /// <summary>
    /// Builds one toolbar overflow row: an action button (label + shortcut keycap)
    /// and a count badge, all bound to the row's data item.
    /// </summary>
    private Panel BuildToolbarOverflowRow()
    {
        // A plain Panel gives each child its full bounds, so the badge overlays the button instead
        // of sitting beside it.
        var row = new Panel();
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        row.Bind(OverflowRowPanel.IsPinnedProperty, new Binding("IsPinned"));

        // ── Action button ────────────────────────────────────────────────────
        var button = new Button();
        row.Children.Add(button);
        button.Classes.Add("action");
        // The danger-ghost style class is present only while IsDanger is true, alongside the fixed
        // action class.
        button.BindClass("danger-ghost", new Binding("IsDanger"), null!);
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        // All rows share the OnToolbarCommand handler.
        button.Click += OnToolbarCommand;
        // The button stops 6 units short of the row's right edge, while the badge added below
        // aligns to that edge.
        button.Margin    = new Thickness(0, 0, 6, 0);
        button.MinHeight = 38;
        button.Padding   = new Thickness(11, 0, 11, 0);
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel
        {
            Orientation       = Orientation.Horizontal,
            Spacing           = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Content = content;

        var label = new TextBlock();
        content.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The font size follows the BrarivanFontBody resource and updates when that resource changes.
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontBody"));
        label.FontWeight        = FontWeight.SemiBold;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextWrapping      = TextWrapping.NoWrap;

        var keycap = new Border();
        content.Children.Add(keycap);
        keycap.Classes.Add("keycap");

        var shortcut = new TextBlock();
        keycap.Child = shortcut;
        shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
        shortcut.FontWeight = FontWeight.SemiBold;
        // The shortcut's colour tracks the BrarivanText3Brush resource in the same way as the
        // label's font size.
        shortcut.Bind(TextBlock.ForegroundProperty, shortcut.GetResourceObservable("BrarivanText3Brush"));

        // ── Count badge ──────────────────────────────────────────────────────
        var badge = new Border();
        row.Children.Add(badge);
        badge.Classes.Add("count-badge");
        // HasBadge hides only the badge; the button stays visible.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment   = VerticalAlignment.Top;
        badge.Margin              = new Thickness(0, 1, 0, 0);
        // Screen readers announce the badge by the same BadgeText shown inside it.
        badge.Bind(AutomationProperties.NameProperty, new Binding("BadgeText"));

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));

        // The row shows content only once a DataContext is set on it or inherited from a parent.
        return row;
    }
}
