/*
 * Builds the picker's styles and control tree in code: a results list, hint texts and a footer
 * with a see-all link and key hints, mostly bound to view-model properties by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Inline predictive picker. The container owns framing/elevation;
/// this only renders the active phase.
/// </summary>
public partial class ProductPickerView : UserControl
{
    /// <summary>
    /// Each named control is registered as it is built, and the scope is attached and completed
    /// only at the end.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(PackMarkStyle("pack0", "BrarivanPackLabelGreyBrush"));
        Styles.Add(PackMarkStyle("pack1", "BrarivanPackLabelBlueBrush"));
        Styles.Add(PackMarkStyle("pack2", "BrarivanPackLabelGreenBrush"));
        Styles.Add(PackMarkStyle("pack3", "BrarivanPackLabelAmberBrush"));

        Styles.Add(new Style(x => x.OfType<Border>().Class("pack-label").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Res("BrarivanPackLabelTextBrush")),
                new Setter(TextBlock.FontSizeProperty, Res("BrarivanFontMicro")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("option-chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("BrarivanSurface2Brush")),
                new Setter(Border.CornerRadiusProperty, Res("BrarivanRadiusControl")),
                new Setter(Border.PaddingProperty, new Thickness(8, 2, 8, 2)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("family-chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("BrarivanBrandTintBrush")),
                new Setter(Border.CornerRadiusProperty, Res("BrarivanRadiusControl")),
                new Setter(Border.PaddingProperty, new Thickness(8, 1, 8, 1)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Grid>().Class("right-block").Child().OfType<StackPanel>().Class("stock-part"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.RowSpanProperty, 2),
            },
        });

        Styles.Add(new Style(x => x.OfType<Grid>().Class("right-block").Child().OfType<StackPanel>().Class("price-part"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.RowSpanProperty, 2),
            },
        });

        Styles.Add(new Style(x => x.OfType<Grid>().Class("right-block").Class("stacked").Child().OfType<StackPanel>().Class("price-part"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.RowSpanProperty, 1),
            },
        });

        Styles.Add(new Style(x => x.OfType<Grid>().Class("right-block").Class("stacked").Child().OfType<StackPanel>().Class("stock-part"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Grid.RowProperty, 1),
                new Setter(Grid.RowSpanProperty, 1),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("picker-divider"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("BrarivanSurface2Brush")),
                new Setter(Border.PaddingProperty, new Thickness(14, 6, 14, 6)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("picker-footer"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("BrarivanSurface2Brush")),
                new Setter(Border.BorderBrushProperty, Res("BrarivanBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Border.PaddingProperty, new Thickness(10, 6, 10, 6)),
            },
        });

        var root = new StackPanel
        {
            Name = "PickerRoot",
            Orientation = Orientation.Vertical,
            Spacing = 0,
        };
        nameScope.Register("PickerRoot", root);
        root.BindClass("counter-list", new Binding("IsCounterList"), null!);
        Content = root;

        var results = new ItemsControl
        {
            Name = "PickerResults",
            Template = CreateResultsTemplate(),
            ItemsPanel = CreateResultsItemsPanel(),
            ItemTemplate = CreateResultItemTemplate(),
        };
        nameScope.Register("PickerResults", results);
        PickerResults = results;
        results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Results"));
        results.Bind(Visual.IsVisibleProperty, new Binding("HasResults"));
        root.Children.Add(results);

        var hints = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        root.Children.Add(hints);

        var moreMatches = new TextBlock
        {
            Name = "PickerMoreMatches",
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("PickerMoreMatches", moreMatches);
        moreMatches.Bind(TextBlock.TextProperty, new Binding("MoreMatchesText"));
        moreMatches.Bind(Visual.IsVisibleProperty, new Binding("HasMoreMatches"));
        moreMatches.Bind(TextBlock.FontSizeProperty, Res("BrarivanFontBody"));
        moreMatches.Bind(TextBlock.ForegroundProperty, Res("BrarivanText2Brush"));
        hints.Children.Add(moreMatches);

        var packHint = new TextBlock
        {
            Name = "PickerPackHint",
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("PickerPackHint", packHint);
        packHint.Bind(TextBlock.TextProperty, new Binding("PackHintText"));
        packHint.Bind(Visual.IsVisibleProperty, new Binding("HasPackHint"));
        packHint.Bind(TextBlock.FontSizeProperty, Res("BrarivanFontMicro"));
        packHint.Bind(TextBlock.ForegroundProperty, Res("BrarivanText2Brush"));
        hints.Children.Add(packHint);

        var footer = new Border { Name = "PickerFooter" };
        footer.Classes.Add("picker-footer");
        nameScope.Register("PickerFooter", footer);
        footer.Bind(Visual.IsVisibleProperty, new Binding("HasLegend"));
        root.Children.Add(footer);

        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        footer.Child = footerGrid;

        var seeAll = new Button
        {
            Name = "PickerSeeAll",
            Focusable = false,
        };
        nameScope.Register("PickerSeeAll", seeAll);
        Grid.SetColumn(seeAll, 0);
        seeAll.Classes.Add("link");
        seeAll.Click += OnSeeAllClicked;
        seeAll.Bind(Visual.IsVisibleProperty, new Binding("HasSeeAll"));
        footerGrid.Children.Add(seeAll);

        var seeAllContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        seeAll.Content = seeAllContent;

        var seeAllIcon = new SymbolIcon { Symbol = Symbol.ArrowRight };
        seeAllIcon.Bind(SymbolIcon.FontSizeProperty, Res("BrarivanIconInline"));
        seeAllContent.Children.Add(seeAllIcon);

        var seeAllText = new TextBlock { FontWeight = FontWeight.Bold };
        seeAllText.Bind(TextBlock.TextProperty, new Binding("SeeAllText"));
        seeAllText.Bind(TextBlock.ForegroundProperty, Res("BrarivanBrandTextBrush"));
        seeAllContent.Children.Add(seeAllText);

        var seeAllKeycap = new Border();
        seeAllKeycap.Classes.Add("keycap");
        seeAllKeycap.Bind(Visual.IsVisibleProperty, new Binding("HasSeeAllKey"));
        var seeAllKey = new TextBlock();
        seeAllKey.Bind(TextBlock.TextProperty, new Binding("SeeAllKey"));
        seeAllKeycap.Child = seeAllKey;
        seeAllContent.Children.Add(seeAllKeycap);

        var keyHints = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(keyHints, 2);
        footerGrid.Children.Add(keyHints);

        var navigateKeycap = new Border();
        navigateKeycap.Classes.Add("keycap");
        var navigateIcon = new SymbolIcon { Symbol = Symbol.ArrowSort };
        navigateIcon.Bind(SymbolIcon.FontSizeProperty, Res("BrarivanFontMicro"));
        navigateKeycap.Child = navigateIcon;
        keyHints.Children.Add(navigateKeycap);

        var pickKeycap = new Border();
        pickKeycap.Classes.Add("keycap");
        var pickIcon = new SymbolIcon { Symbol = Symbol.ArrowEnter };
        pickIcon.Bind(SymbolIcon.FontSizeProperty, Res("BrarivanFontMicro"));
        pickKeycap.Child = pickIcon;
        keyHints.Children.Add(pickKeycap);

        var pickHint = new TextBlock();
        pickHint.Bind(TextBlock.TextProperty, new Binding("HintSelectText"));
        pickHint.Bind(TextBlock.FontSizeProperty, Res("BrarivanFontCaption"));
        pickHint.Bind(TextBlock.ForegroundProperty, Res("BrarivanText3Brush"));
        keyHints.Children.Add(pickHint);

        var closeKeycap = new Border { Margin = new Thickness(8, 0, 0, 0) };
        closeKeycap.Classes.Add("keycap");
        var closeKey = new TextBlock();
        closeKey.Bind(TextBlock.TextProperty, new Binding("CloseKeyText"));
        closeKeycap.Child = closeKey;
        keyHints.Children.Add(closeKeycap);

        var closeHint = new TextBlock();
        closeHint.Bind(TextBlock.TextProperty, new Binding("CloseHintText"));
        closeHint.Bind(TextBlock.FontSizeProperty, Res("BrarivanFontCaption"));
        closeHint.Bind(TextBlock.ForegroundProperty, Res("BrarivanText3Brush"));
        keyHints.Children.Add(closeHint);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// For example, ("pack2", "BrarivanPackLabelGreenBrush") colours pack-mark borders inside
    /// buttons with class pack2.
    /// </summary>
    private static Style PackMarkStyle(string packClass, string brushKey) =>
        new(x => x.OfType<Button>().Class(packClass).Descendant().OfType<Border>().Class("pack-mark"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res(brushKey)),
            },
        };

    /// <summary>
    /// Dynamic references pick up resource changes at runtime.
    /// </summary>
    private static DynamicResourceExtension Res(string key) => new(key);
}
