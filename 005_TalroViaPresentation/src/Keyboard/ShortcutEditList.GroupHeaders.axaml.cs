/*
 * Builds the Avalonia controls for group header rows in the shortcut list. The template factories
 * wrap builder methods in data templates for ShortcutEditRowViewModel items. The header builder
 * ignores the item passed in and uses bindings instead, so each header reads GroupIcon, GroupTitle
 * and GroupHint from the DataContext the presenter assigns. Colours, radius and icon size come
 * from theme resources looked up by key.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// Shortcut list subcomponent: renders group headers and shortcut rows.
/// </summary>
public sealed partial class ShortcutEditList : UserControl
{
    /// <summary>
    /// Both lambda parameters are discarded, so every call builds a new control tree with no
    /// per-item state captured.
    /// </summary>
    private IDataTemplate CreateGroupHeaderTemplate() =>
        new FuncDataTemplate<ShortcutEditRowViewModel>((_, _) => BuildGroupHeader());

    private IDataTemplate CreateShortcutRowTemplate() =>
        new FuncDataTemplate<ShortcutEditRowViewModel>((_, _) => BuildShortcutRow());

    private static Control BuildGroupHeader()
    {
        var badge = new Border
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource observables keep the badge in step with the current theme instead of copying
        // one value at creation.
        badge.Bind(Border.CornerRadiusProperty, badge.GetResourceObservable("BrarivanRadiusControl"));
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BrarivanBrandTintBrush"));

        var icon = new SymbolIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Binding paths resolve against the row view model once it becomes the DataContext.
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("GroupIcon"));
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        icon.Bind(SymbolIcon.ForegroundProperty, icon.GetResourceObservable("BrarivanBrandTextBrush"));
        badge.Child = icon;

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        // The shared "edit-text" class lets styles target title and hint together.
        title.Classes.Add("edit-text");
        title.Bind(TextBlock.TextProperty, new Binding("GroupTitle"));

        var hint = new TextBlock();
        hint.Classes.Add("edit-text");
        hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("BrarivanText3Brush"));
        hint.Bind(TextBlock.TextProperty, new Binding("GroupHint"));

        // Height 36 plus margins 8 and 4 gives each header 48 pixels of vertical space.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Height = 36,
            Margin = new Thickness(0, 8, 0, 4),
            Children = { badge, title, hint },
        };
    }
}
