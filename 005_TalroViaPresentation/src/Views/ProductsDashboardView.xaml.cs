/*
 * Builds the products dashboard entirely in code and binds every visible value to the
 * DataContext's properties rather than setting them directly. InitializeComponent stacks five
 * sections into a four-row grid: header, status strip, stat tiles, boards, and a notice card laid
 * over the tiles and boards rows. Each builder assigns some of the named control fields as a side
 * effect, so the name scope can only be filled after all builders have run. Labels come from
 * indexed paths such as Words[retry], and brushes, sizes and radii follow resource keys so they
 * update when those resources change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Brand;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The products dashboard: reporting period and provenance, load status, stat tiles,
/// the best-seller leaderboard, the attention list, quick actions and a notice card.
/// </summary>
public sealed partial class ProductsDashboardView : UserControl
{
    /// <summary>
    /// Set only while InitializeComponent runs the builders; reading any of these fields before
    /// then dereferences null despite the null-forgiving initialiser.
    /// </summary>
    private Button RetryButton = null!;
    private Button CancelReadButton = null!;
    private StatTile ActiveTile = null!;
    private StatTile SoldTile = null!;
    private StatTile NotSoldTile = null!;
    private StatTile TiedUpTile = null!;
    private ItemsControl LeaderRows = null!;
    private Button RankingButton = null!;
    private ItemsControl AttentionRows = null!;
    private Button AddProductButton = null!;
    private Button CategoriesButton = null!;
    private Button ImportButton = null!;

    /// <summary>
    /// Adds view-local styles, builds the layout, then registers the twelve named controls so they
    /// can be found by name.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("top"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanBrandTextBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warning"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanWarningTextBrush")),
            },
        });

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(24),
            RowSpacing = 12,
        };
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildStatus());
        root.Children.Add(BuildTiles());
        root.Children.Add(BuildBoards());
        root.Children.Add(BuildNotice());
        Content = root;

        var names = new NameScope();
        names.Register(nameof(RetryButton), RetryButton);
        names.Register(nameof(CancelReadButton), CancelReadButton);
        names.Register(nameof(ActiveTile), ActiveTile);
        names.Register(nameof(SoldTile), SoldTile);
        names.Register(nameof(NotSoldTile), NotSoldTile);
        names.Register(nameof(TiedUpTile), TiedUpTile);
        names.Register(nameof(LeaderRows), LeaderRows);
        names.Register(nameof(RankingButton), RankingButton);
        names.Register(nameof(AttentionRows), AttentionRows);
        names.Register(nameof(AddProductButton), AddProductButton);
        names.Register(nameof(CategoriesButton), CategoriesButton);
        names.Register(nameof(ImportButton), ImportButton);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Header goes in row 0 by default: the duration picker takes the left Auto column, the star
    /// column absorbs spare width, and the provenance note sits in the right Auto column.
    /// </summary>
    private static Control BuildHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
            Height = 40,
        };

        // Its ViewModel comes from the Duration sub-object of the DataContext, not from the
        // DataContext itself.
        var picker = new DurationPicker();
        picker.Bind(DurationPicker.ViewModelProperty, new Binding("Duration"));
        header.Children.Add(picker);

        var provenance = new ProvenanceNote { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(provenance, 2);
        provenance.Bind(ProvenanceNote.TextProperty, new Binding("ProvenanceText"));
        provenance.Bind(ProvenanceNote.ToneProperty, new Binding("ProvenanceTone"));
        // Provenance is hidden together with the tiles and boards whenever ShowFigures is false,
        // so no source is claimed when no figures show.
        provenance.Bind(IsVisibleProperty, new Binding("ShowFigures"));
        header.Children.Add(provenance);

        return header;
    }

    /// <summary>
    /// Status strip in row 1 holds two independently visible parts: a warning banner with Retry and
    /// a loading indicator with Cancel; either, both or neither may show.
    /// </summary>
    private Control BuildStatus()
    {
        var status = new StackPanel { Spacing = 8 };
        Grid.SetRow(status, 1);

        var notice = new Border();
        notice.Classes.Add("warning-notice");
        // IsNotNullOrEmpty turns the Notice string into a bool, so both null and "" hide the
        // banner and any text shows it.
        notice.Bind(IsVisibleProperty, new Binding("Notice") { Converter = StringConverters.IsNotNullOrEmpty });
        var noticeLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        message.Bind(TextBlock.TextProperty, new Binding("Notice"));
        noticeLayout.Children.Add(message);
        // Retry sits in the Auto column so a long message wraps in the star column instead of
        // pushing the button out of view.
        RetryButton = new Button();
        Grid.SetColumn(RetryButton, 1);
        RetryButton.Classes.Add("secondary");
        RetryButton.Classes.Add("compact");
        RetryButton.Bind(ContentControl.ContentProperty, new Binding("Words[retry]"));
        noticeLayout.Children.Add(RetryButton);
        notice.Child = noticeLayout;
        status.Children.Add(notice);

        var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        loading.Bind(IsVisibleProperty, new Binding("ShowLoading"));
        // Hit testing is off so pointer input goes to what lies beneath the spinner rather than
        // being caught by it.
        loading.Children.Add(new BrandLoader
        {
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        });
        var loadingText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        loadingText.Bind(TextBlock.TextProperty, new Binding("Words[loading]"));
        loading.Children.Add(loadingText);
        CancelReadButton = new Button();
        CancelReadButton.Classes.Add("secondary");
        CancelReadButton.Classes.Add("compact");
        CancelReadButton.Bind(ContentControl.ContentProperty, new Binding("Words[cancel]"));
        // Cancel is hidden on its own flag, so the loading text can show without a way to cancel
        // it.
        CancelReadButton.Bind(IsVisibleProperty, new Binding("CanCancelRead"));
        loading.Children.Add(CancelReadButton);
        status.Children.Add(loading);

        return status;
    }

    /// <summary>
    /// Tiles fill row 2 in a UniformGrid whose column count comes from TileColumns; the whole row
    /// hides with ShowFigures.
    /// </summary>
    private Control BuildTiles()
    {
        var tiles = new UniformGrid { ColumnSpacing = 12 };
        Grid.SetRow(tiles, 2);
        tiles.Bind(UniformGrid.ColumnsProperty, new Binding("TileColumns"));
        tiles.Bind(IsVisibleProperty, new Binding("ShowFigures"));

        // Active and not-sold tiles are always interactive; sold follows CanOpenRanking and
        // tied-up keeps the StatTile default.
        ActiveTile = new StatTile { IsInteractive = true };
        ActiveTile.Bind(StatTile.LabelProperty, new Binding("Words[active]"));
        ActiveTile.Bind(StatTile.TextProperty, new Binding("ActiveText"));
        ActiveTile.Bind(StatTile.ToneProperty, new Binding("ActiveTone"));
        ActiveTile.Bind(AutomationProperties.NameProperty, new Binding("ActiveName"));
        tiles.Children.Add(ActiveTile);

        SoldTile = new StatTile();
        SoldTile.Bind(StatTile.IsInteractiveProperty, new Binding("CanOpenRanking"));
        // Unlike the fixed Words labels, the sold label comes from a computed property, so its
        // wording can change with state.
        SoldTile.Bind(StatTile.LabelProperty, new Binding("SoldLabel"));
        SoldTile.Bind(StatTile.TextProperty, new Binding("SoldText"));
        SoldTile.Bind(StatTile.ToneProperty, new Binding("SoldTone"));
        SoldTile.Bind(IsVisibleProperty, new Binding("ShowsSold"));
        SoldTile.Bind(AutomationProperties.NameProperty, new Binding("SoldName"));
        tiles.Children.Add(SoldTile);

        NotSoldTile = new StatTile { IsInteractive = true };
        NotSoldTile.Bind(StatTile.LabelProperty, new Binding("Words[not_sold]"));
        NotSoldTile.Bind(StatTile.TextProperty, new Binding("NotSoldText"));
        NotSoldTile.Bind(StatTile.ToneProperty, new Binding("NotSoldTone"));
        NotSoldTile.Bind(AutomationProperties.NameProperty, new Binding("NotSoldName"));
        tiles.Children.Add(NotSoldTile);

        TiedUpTile = new StatTile();
        TiedUpTile.Bind(StatTile.LabelProperty, new Binding("Words[tied_up]"));
        TiedUpTile.Bind(StatTile.TextProperty, new Binding("TiedUpText"));
        TiedUpTile.Bind(StatTile.ToneProperty, new Binding("TiedUpTone"));
        TiedUpTile.Bind(StatTile.AffixProperty, new Binding("TiedUpAffix"));
        // Dotted path: reads Before from the Mark object on the DataContext, deciding whether the
        // affix is placed before the figure.
        TiedUpTile.Bind(StatTile.AffixBeforeProperty, new Binding("Mark.Before"));
        TiedUpTile.Bind(IsVisibleProperty, new Binding("ShowsTiedUp"));
        tiles.Children.Add(TiedUpTile);

        return tiles;
    }

    /// <summary>
    /// Boards in row 3 use a star column and a fixed 380-pixel column; the leaderboard stays in
    /// column 0 while both side cards get their column and span from the view model.
    /// </summary>
    private Control BuildBoards()
    {
        var boards = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,380"),
            ColumnSpacing = 12,
        };
        Grid.SetRow(boards, 3);
        boards.Bind(IsVisibleProperty, new Binding("ShowFigures"));
        boards.Children.Add(BuildLeaderboard());
        boards.Children.Add(BuildAttention());
        // This card and the attention card bind to the same AttentionColumn and AttentionSpan and
        // both sit in the grid's single row, so when both are visible they share one cell and draw
        // one over the other.
        boards.Children.Add(BuildActions());
        return boards;
    }

    /// <summary>
    /// Leaderboard card: title row, a middle row shared by the table and the empty state, and a
    /// footer row; HasLeaders decides which middle element shows.
    /// </summary>
    private Control BuildLeaderboard()
    {
        var card = new Border { Padding = new Thickness(0) };
        card.Classes.Add("card");
        card.Bind(IsVisibleProperty, new Binding("ShowsBestSellers"));

        // Rows Auto,*,Auto keep the title and footer at their natural height while the table or
        // empty state takes the rest.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var title = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        title.Children.Add(Heading("Words[best_title]"));
        var subtitle = Hint("BestCaption");
        subtitle.TextWrapping = TextWrapping.Wrap;
        title.Children.Add(subtitle);
        layout.Children.Add(title);

        var table = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(table, 1);
        table.Bind(IsVisibleProperty, new Binding("HasLeaders"));

        var headingBand = new Border { Padding = new Thickness(20, 8, 20, 8) };
        BindResource(headingBand, Border.BackgroundProperty, "BrarivanSurface2Brush");
        var headings = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };
        headings.Children.Add(ColumnHeading("Words[column_product]"));
        var figures = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        Grid.SetColumn(figures, 1);
        // Fixed widths give the Auto column a known size: with profit shown it is 104+116+108+128
        // = 456 plus three 12-pixel gaps, 492 in all.
        figures.Children.Add(ColumnHeading("Words[column_units]", 104, TextAlignment.Right));
        figures.Children.Add(ColumnHeading("Words[column_sales]", 116, TextAlignment.Right));
        var marginHeading = ColumnHeading("Words[column_profit]", 108, TextAlignment.Right);
        // Only the profit heading can hide; the other three headings always show.
        marginHeading.Bind(IsVisibleProperty, new Binding("ShowsProfit"));
        figures.Children.Add(marginHeading);
        figures.Children.Add(ColumnHeading("Words[column_trend]", 128));
        headings.Children.Add(figures);
        headingBand.Child = headings;
        table.Children.Add(headingBand);

        LeaderRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<BestSellerRow>((row, _) => BuildLeaderRow(row)),
        };
        LeaderRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Leaders"));
        // With horizontal scrolling disabled, rows are measured to the visible width and only
        // scroll vertically.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = LeaderRows,
        };
        Grid.SetRow(scroller, 1);
        table.Children.Add(scroller);
        layout.Children.Add(table);

        var empty = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            MaxWidth = 460,
            Margin = new Thickness(20),
        };
        Grid.SetRow(empty, 1);
        // The leading "!" negates the bound value, so this shows exactly when the table above is
        // hidden.
        empty.Bind(IsVisibleProperty, new Binding("!HasLeaders"));
        var badge = new Border
        {
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Corner radius and tint follow resource keys through BindResource, so they update when
        // those resources change.
        BindResource(badge, Border.CornerRadiusProperty, "BrarivanRadiusControl");
        BindResource(badge, Border.BackgroundProperty, "BrarivanBrandTintBrush");
        var badgeIcon = new SymbolIcon
        {
            Symbol = Symbol.DataTrending,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(badgeIcon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");
        BindResource(badgeIcon, SymbolIcon.ForegroundProperty, "BrarivanBrandTextBrush");
        badge.Child = badgeIcon;
        empty.Children.Add(badge);
        // Empty-state title and body come from EmptyTitle and EmptyBody on the view model, not
        // from Words, so their text can depend on state.
        var emptyTitle = Heading("EmptyTitle");
        emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(emptyTitle);
        var emptyHint = Hint("EmptyBody");
        emptyHint.TextWrapping = TextWrapping.Wrap;
        emptyHint.TextAlignment = TextAlignment.Center;
        empty.Children.Add(emptyHint);
        layout.Children.Add(empty);

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 10, 20, 10),
        };
        Grid.SetRow(footer, 2);
        // Footer shares the table's HasLeaders condition, so the ranking link and profit-pending
        // hint never appear over an empty board.
        footer.Bind(IsVisibleProperty, new Binding("HasLeaders"));
        BindResource(footer, Border.BorderBrushProperty, "BrarivanSurface3Brush");
        var footerStack = new StackPanel { Spacing = 4 };
        var footnoteRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        var footnote = Hint("FooterText");
        footnote.VerticalAlignment = VerticalAlignment.Center;
        footnote.TextWrapping = TextWrapping.Wrap;
        footnoteRow.Children.Add(footnote);
        RankingButton = new Button();
        Grid.SetColumn(RankingButton, 1);
        RankingButton.Classes.Add("link");
        RankingButton.Bind(ContentControl.ContentProperty, new Binding("Words[open_ranking]"));
        RankingButton.Bind(IsVisibleProperty, new Binding("ShowsRankingLink"));
        footnoteRow.Children.Add(RankingButton);
        footerStack.Children.Add(footnoteRow);
        // Shown below the footnote row only when ShowsProfitPending is true, independent of
        // whether the ranking link shows.
        var rankingHint = Hint("Words[profit_pending]");
        rankingHint.TextWrapping = TextWrapping.Wrap;
        rankingHint.Bind(IsVisibleProperty, new Binding("ShowsProfitPending"));
        footerStack.Children.Add(rankingHint);
        footer.Child = footerStack;
        layout.Children.Add(footer);

        card.Child = layout;
        return card;
    }

    /// <summary>
    /// Attention card stretches to the full row height; its list comes from Attention, one
    /// BuildAttentionRow control per AttentionRow item.
    /// </summary>
    private Control BuildAttention()
    {
        var card = SideCard("ShowsAttention");
        card.VerticalAlignment = VerticalAlignment.Stretch;

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Heading("Words[attention_title]"));
        stack.Children.Add(Hint("Words[attention_caption]"));
        AttentionRows = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = new FuncDataTemplate<AttentionRow>((row, _) => BuildAttentionRow(row)),
        };
        AttentionRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Attention"));
        stack.Children.Add(AttentionRows);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Get-started card holds three stacked buttons; add is always visible, while categories and
    /// import each hide on their own flag.
    /// </summary>
    private Control BuildActions()
    {
        var card = SideCard("ShowsGetStarted");

        var stack = new StackPanel { Spacing = 10 };
        var intro = new StackPanel();
        intro.Children.Add(Heading("Words[start_title]"));
        intro.Children.Add(Hint("StartCaption"));
        stack.Children.Add(intro);

        // The first argument is a style class name; "primary" marks this button apart from the two
        // "secondary" ones.
        AddProductButton = ActionButton("primary", Symbol.Add, "Words[start_add]");
        stack.Children.Add(AddProductButton);

        CategoriesButton = ActionButton("secondary", Symbol.Collections, "Words[start_categories]");
        CategoriesButton.Bind(IsVisibleProperty, new Binding("CanSetUpCategories"));
        stack.Children.Add(CategoriesButton);

        ImportButton = ActionButton("secondary", Symbol.FolderArrowUp, "Words[start_import]");
        ImportButton.Bind(IsVisibleProperty, new Binding("CanImport"));
        stack.Children.Add(ImportButton);

        var hint = Hint("Words[start_note]");
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Refusal card spans rows 2 and 3, lying over the tiles and boards; top alignment keeps it at
    /// its text's height instead of filling both rows.
    /// </summary>
    private static Control BuildNotice()
    {
        var card = new Border { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(card, 2);
        Grid.SetRowSpan(card, 2);
        card.Classes.Add("card");
        card.Bind(IsVisibleProperty, new Binding("IsRefused"));
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Refusal"));
        card.Child = text;
        return card;
    }

    /// <summary>
    /// Common frame for both side cards: padding, card class, the shared column and span bindings,
    /// and visibility from the given path.
    /// </summary>
    private static Border SideCard(string visiblePath)
    {
        var card = new Border { Padding = new Thickness(20, 16, 20, 16) };
        // For example AttentionColumn 1 with span 1 places the card in the 380-pixel column, while
        // column 0 with span 2 covers the full width over the leaderboard.
        card.Bind(Grid.ColumnProperty, new Binding("AttentionColumn"));
        card.Bind(Grid.ColumnSpanProperty, new Binding("AttentionSpan"));
        card.Classes.Add("card");
        card.Bind(IsVisibleProperty, new Binding(visiblePath));
        return card;
    }

    /// <summary>
    /// Buttons stretch to the card's width with their icon and label centred; the icon size follows
    /// the BrarivanIconInline resource.
    /// </summary>
    private static Button ActionButton(string kind, Symbol symbol, string labelPath)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Classes.Add(kind);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = new SymbolIcon { Symbol = symbol };
        BindResource(icon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");
        content.Children.Add(icon);
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Bold text whose font size tracks the BrarivanFontBody resource rather than a fixed number.
    /// </summary>
    private static TextBlock Heading(string path)
    {
        var heading = new TextBlock { FontWeight = FontWeight.Bold };
        heading.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(heading, TextBlock.FontSizeProperty, "BrarivanFontBody");
        return heading;
    }

    private static TextBlock Hint(string path)
    {
        var hint = new TextBlock();
        hint.Bind(TextBlock.TextProperty, new Binding(path));
        hint.Classes.Add("hint");
        return hint;
    }

    /// <summary>
    /// Width and alignment are set only when passed; otherwise the heading keeps the TextBlock
    /// defaults, as the product heading does in its star column.
    /// </summary>
    private static TextBlock ColumnHeading(string path, double? width = null, TextAlignment? alignment = null)
    {
        var heading = new TextBlock();
        if (width is { } fixedWidth)
            heading.Width = fixedWidth;
        heading.Bind(TextBlock.TextProperty, new Binding(path));
        heading.Classes.Add("column-heading");
        if (alignment is { } textAlignment)
            heading.TextAlignment = textAlignment;
        return heading;
    }

    /// <summary>
    /// Binding to the resource observable re-applies the value whenever the resource under key
    /// changes, such as on a theme switch, much like a dynamic resource reference.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
