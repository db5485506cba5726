/*
 * Builds one scope's header row in the categories list. Every value is bound by path to the data
 * context the row receives, so nothing is read at build time. A fixed-size slot holds an expand
 * toggle made of two stacked chevrons that swap visibility with IsExpanded. The scope title and a
 * summary pill follow it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Categories;

partial class CategoriesPageView
{
    private static Control BuildScopeHeader()
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
        };
        // The data context also supplies the margin, so each scope's header decides its own outer
        // spacing.
        header.Bind(Layoutable.MarginProperty, new Binding("Margin"));
        header.VerticalAlignment = VerticalAlignment.Center;

        var collapsedIcon = new SymbolIcon { Symbol = Symbol.ChevronRight };
        collapsedIcon.Bind(SymbolIcon.FontSizeProperty, new DynamicResourceExtension("BrarivanIconInline"));
        // One icon binds to IsExpanded and the other to its negation, so only one chevron shows at
        // a time.
        collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

        var expandedIcon = new SymbolIcon { Symbol = Symbol.ChevronDown };
        expandedIcon.Bind(SymbolIcon.FontSizeProperty, new DynamicResourceExtension("BrarivanIconInline"));
        expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var twisty = new Button
        {
            Classes = { "quiet", "compact", "twisty" },
            Padding = new Thickness(4d),
            MinWidth = 32d,
            MinHeight = 32d,
        };
        // A binding with no path puts the data context object itself in Tag, so the scope object
        // travels with the button.
        twisty.Bind(Control.TagProperty, new Binding());
        twisty.Bind(Visual.IsVisibleProperty, new Binding("CanExpand"));
        twisty.Bind(AutomationProperties.NameProperty, new Binding("ExpandToggleLabel"));
        twisty.Content = new Panel { Children = { collapsedIcon, expandedIcon } };

        // The fixed 32×32 slot keeps its size when CanExpand hides the toggle. That way titles of
        // expandable and non-expandable scopes start at the same offset.
        header.Children.Add(new Panel
        {
            Width = 32d,
            Height = 32d,
            Children = { twisty },
        });

        var scope = new TextBlock();
        scope.Bind(TextBlock.TextProperty, new Binding("ScopeText"));
        scope.VerticalAlignment = VerticalAlignment.Center;
        scope.FontWeight = FontWeight.SemiBold;
        // The hint class is on the title only while IsSearching is true.
        scope.BindClass("hint", new Binding("IsSearching"), null);
        scope.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(scope);

        var summary = new StatusPill();
        summary.Bind(StatusPill.TextProperty, new Binding("SummaryText"));
        summary.Tone = StatusTone.Info;
        summary.Bind(Visual.IsVisibleProperty, new Binding("CanManage"));
        summary.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(summary);

        return header;
    }
}
