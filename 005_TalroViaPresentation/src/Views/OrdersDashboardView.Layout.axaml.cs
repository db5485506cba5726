/*
 * Builds the orders dashboard's visual tree in code, in place of markup. InitializeComponent
 * stacks a toolbar, a notice area, four stat tiles and a chart row in a four-row grid, and
 * overlays a refusal card on the last two rows. The builders register named controls in one shared
 * NameScope, which is attached to the view and completed only after every builder has run. Most
 * bindings set no source, so they resolve against the inherited DataContext. Visibility depends on
 * the DataContext flags ShowFigures, ShowLoading, IsRefused and HasPayments, plus the notice
 * strings.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application;
using TalroVia.Presentation.Brand;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class OrdersDashboardView : UserControl
{
    /// <summary>
    /// These fields are assigned while the tree is built, so they are null until
    /// InitializeComponent has run. Each is also registered by the same name in the view's
    /// NameScope.
    /// </summary>
    internal ComboBox RegisterBox;
    internal Button RetryButton;
    internal Button CancelReadButton;
    internal StatTile SalesTile;
    internal StatTile CountTile;
    internal StatTile AverageTile;
    internal StatTile ReturnsTile;
    internal LineChart Chart;

    /// <summary>
    /// The row definitions give the toolbar, notices and tiles their natural height, and give the
    /// chart row the rest. The empty state is added last and spans rows 2 and 3, so it draws above
    /// the tiles and chart in those cells.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        MinHeight = 600;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(24),
            RowSpacing = 12
        };
        Content = root;

        root.Children.Add(BuildToolbar(nameScope));
        root.Children.Add(BuildNotices(nameScope));
        root.Children.Add(BuildTiles(nameScope));
        root.Children.Add(BuildChartRow(nameScope));
        root.Children.Add(BuildEmptyState());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Column 2 is a star spacer with no content, so it pushes the provenance note in column 3 to
    /// the right edge. The picker and register filter keep their natural widths on the left.
    /// </summary>
    private Grid BuildToolbar(NameScope nameScope)
    {
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 12,
            Height = 40
        };
        Grid.SetRow(toolbar, 0);

        // No column is set, so the picker sits in column 0 and gets its own view model from the
        // Duration path of the current DataContext.
        var durationPicker = new DurationPicker();
        durationPicker.Bind(DurationPicker.ViewModelProperty, new Binding("Duration"));
        toolbar.Children.Add(durationPicker);

        var registerFilter = new Grid { MinWidth = 172 };
        Grid.SetColumn(registerFilter, 1);
        // The whole filter, including its overlaid icon, hides when ShowRegisterPicker is false,
        // and column 1 then collapses to zero width.
        registerFilter.Bind(IsVisibleProperty, new Binding("ShowRegisterPicker"));

        // The 38-unit left padding leaves room for the icon that is laid over the box's left side.
        // Without it, the selected text would run under the icon.
        RegisterBox = new ComboBox
        {
            Name = "RegisterBox",
            Padding = new Thickness(38, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<RegisterChoice>((_, _) => BuildRegisterChoiceItem())
        };
        nameScope.Register("RegisterBox", RegisterBox);
        RegisterBox.Classes.Add("filter");
        RegisterBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("RegisterChoices"));
        ComboBoxSearch.SetDynamic(RegisterBox, true);
        // TwoWay writes the user's selection back to the Register path. Items come from
        // RegisterChoices, so the bound value is matched against those items.
        RegisterBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Register") { Mode = BindingMode.TwoWay });
        // The screen-reader name comes from the Words indexer under the key register, so it
        // follows whatever text that lookup returns.
        RegisterBox.Bind(AutomationProperties.NameProperty, new Binding("Words[register]"));
        registerFilter.Children.Add(RegisterBox);

        // The icon is added after the combo box, so it draws on top. IsHitTestVisible false lets
        // clicks on the icon fall through and open the box.
        var registerIcon = new SymbolIcon
        {
            Symbol = (Symbol)106,
            Margin = new Thickness(12, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The size and brush come from resources by key rather than fixed values, so they follow
        // resource changes at runtime.
        BindResource(registerIcon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");
        BindResource(registerIcon, TemplatedControl.ForegroundProperty, "BrarivanText3Brush");
        registerFilter.Children.Add(registerIcon);

        toolbar.Children.Add(registerFilter);

        var provenance = new ProvenanceNote { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(provenance, 3);
        provenance.Bind(ProvenanceNote.TextProperty, new Binding("ProvenanceText"));
        provenance.Bind(ProvenanceNote.ToneProperty, new Binding("ProvenanceTone"));
        // The provenance note hides with the figures, so it is shown only while the tiles and
        // chart are.
        provenance.Bind(IsVisibleProperty, new Binding("ShowFigures"));
        toolbar.Children.Add(provenance);

        return toolbar;
    }

    /// <summary>
    /// Children stack in a fixed order: scope notice, comparison notice, warning with retry, then
    /// the loading row. Any of them that is hidden takes no space, so the row can shrink to
    /// nothing.
    /// </summary>
    private StackPanel BuildNotices(NameScope nameScope)
    {
        var notices = new StackPanel { Spacing = 8 };
        Grid.SetRow(notices, 1);

        notices.Children.Add(BuildNotice("ScopeNotice"));
        notices.Children.Add(BuildNotice("ComparisonNotice"));

        var warning = new Border();
        warning.Classes.Add("warning-notice");
        // The warning border and its text read the same Notice path. The converter hides the
        // border when Notice is null or empty, so an empty string shows no blank box.
        warning.Bind(IsVisibleProperty, new Binding("Notice") { Converter = StringConverters.IsNotNullOrEmpty });

        // The star column lets long warning text wrap while the retry button keeps its natural
        // width on the right.
        var warningGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var warningText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("Notice"));
        warningGrid.Children.Add(warningText);

        // The button binds no command here. It is named, registered and stored in a field so other
        // code in this class can reach it.
        RetryButton = new Button { Name = "RetryButton" };
        nameScope.Register("RetryButton", RetryButton);
        Grid.SetColumn(RetryButton, 1);
        RetryButton.Classes.Add("secondary");
        RetryButton.Classes.Add("compact");
        RetryButton.Bind(ContentControl.ContentProperty, new Binding("Words[retry]"));
        warningGrid.Children.Add(RetryButton);

        warning.Child = warningGrid;
        notices.Children.Add(warning);

        var loading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        // Spinner, text and cancel button all hide together with this panel. The cancel button is
        // also hidden on its own when CanCancelRead is false.
        loading.Bind(IsVisibleProperty, new Binding("ShowLoading"));

        loading.Children.Add(new BrandLoader
        {
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });

        var loadingText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        loadingText.Bind(TextBlock.TextProperty, new Binding("Words[loading]"));
        loading.Children.Add(loadingText);

        CancelReadButton = new Button { Name = "CancelReadButton" };
        nameScope.Register("CancelReadButton", CancelReadButton);
        CancelReadButton.Classes.Add("secondary");
        CancelReadButton.Classes.Add("compact");
        CancelReadButton.Bind(ContentControl.ContentProperty, new Binding("Words[cancel]"));
        CancelReadButton.Bind(IsVisibleProperty, new Binding("CanCancelRead"));
        loading.Children.Add(CancelReadButton);

        notices.Children.Add(loading);

        return notices;
    }

    /// <summary>
    /// One path drives both visibility and text, so a notice appears only when its message is
    /// non-empty. For example, BuildNotice("ScopeNotice") shows exactly the ScopeNotice string.
    /// </summary>
    private static Border BuildNotice(string messagePath)
    {
        var notice = new Border();
        notice.Classes.Add("notice");
        notice.Bind(IsVisibleProperty, new Binding(messagePath) { Converter = StringConverters.IsNotNullOrEmpty });

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(messagePath));
        notice.Child = text;

        return notice;
    }

    private UniformGrid BuildTiles(NameScope nameScope)
    {
        // Four columns with four children give one row of equal-width tiles. This grid, the chart
        // row and the provenance note all hide together on ShowFigures.
        var tiles = new UniformGrid
        {
            Columns = 4,
            ColumnSpacing = 12
        };
        Grid.SetRow(tiles, 2);
        tiles.Bind(IsVisibleProperty, new Binding("ShowFigures"));

        // Sales and Returns take their affix from Mark.Text, and Average takes its own
        // AverageAffix. All three use Mark.Before to decide whether the affix goes before or after
        // the value. CountTile binds no affix.
        SalesTile = CreateTile(nameScope, "SalesTile", "Words[sales]", "SalesText", "SalesTone");
        SalesTile.Bind(StatTile.AffixProperty, new Binding("Mark.Text"));
        SalesTile.Bind(StatTile.AffixBeforeProperty, new Binding("Mark.Before"));
        SalesTile.Bind(AutomationProperties.NameProperty, new Binding("OpenSalesName"));
        tiles.Children.Add(SalesTile);

        CountTile = CreateTile(nameScope, "CountTile", "Words[count]", "CountText", "CountTone");
        CountTile.Bind(AutomationProperties.NameProperty, new Binding("OpenSalesName"));
        tiles.Children.Add(CountTile);

        AverageTile = CreateTile(nameScope, "AverageTile", "Words[average]", "AverageText", "AverageTone");
        AverageTile.Bind(StatTile.AffixProperty, new Binding("AverageAffix"));
        AverageTile.Bind(StatTile.AffixBeforeProperty, new Binding("Mark.Before"));
        AverageTile.Bind(AutomationProperties.NameProperty, new Binding("OpenAverageName"));
        tiles.Children.Add(AverageTile);

        ReturnsTile = CreateTile(nameScope, "ReturnsTile", "Words[returns]", "ReturnsText", "ReturnsTone");
        ReturnsTile.Bind(StatTile.AffixProperty, new Binding("Mark.Text"));
        ReturnsTile.Bind(StatTile.AffixBeforeProperty, new Binding("Mark.Before"));
        ReturnsTile.Bind(AutomationProperties.NameProperty, new Binding("OpenReturnsName"));
        tiles.Children.Add(ReturnsTile);

        return tiles;
    }

    /// <summary>
    /// Registers the tile under the given name before returning it, so the caller must use a name
    /// not already in the scope. Every tile is marked interactive and gets its label, value text
    /// and tone from the three given paths.
    /// </summary>
    private static StatTile CreateTile(NameScope nameScope, string name, string labelPath, string textPath, string tonePath)
    {
        var tile = new StatTile { Name = name };
        nameScope.Register(name, tile);
        tile.IsInteractive = true;
        tile.Bind(StatTile.LabelProperty, new Binding(labelPath));
        tile.Bind(StatTile.TextProperty, new Binding(textPath));
        tile.Bind(StatTile.ToneProperty, new Binding(tonePath));
        return tile;
    }

    private Grid BuildChartRow(NameScope nameScope)
    {
        // The chart takes all width left after the fixed 316-unit payments column and the 12-unit
        // gap.
        var chartRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,316"),
            ColumnSpacing = 12
        };
        Grid.SetRow(chartRow, 3);
        chartRow.Bind(IsVisibleProperty, new Binding("ShowFigures"));

        chartRow.Children.Add(BuildChartCard(nameScope));
        chartRow.Children.Add(BuildPaymentsCard());

        return chartRow;
    }

    private Border BuildChartCard(NameScope nameScope)
    {
        var card = new Border { Padding = new Thickness(20, 18, 20, 14) };
        card.Classes.Add("card");

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 10
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Top
        };
        title.Bind(TextBlock.TextProperty, new Binding("ChartTitle"));
        BindResource(title, TextBlock.FontSizeProperty, "BrarivanFontBody");
        header.Children.Add(title);

        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        Grid.SetColumn(legend, 1);
        // The current-series entry passes null, so it is always visible. The comparison and
        // returns entries follow HasComparison and HasReturns.
        legend.Children.Add(BuildLegendEntry(new LineSwatch(), "LegendCurrent", null));
        legend.Children.Add(BuildLegendEntry(new LineSwatch { IsDashed = true }, "LegendComparison", "HasComparison"));
        legend.Children.Add(BuildLegendEntry(new LineSwatch { IsReturns = true }, "LegendReturns", "HasReturns"));
        header.Children.Add(legend);

        body.Children.Add(header);

        // MinHeight keeps the plot at least 220 units tall even when the star row gets less, in
        // which case the card overflows rather than squashing the chart.
        Chart = new LineChart { Name = "Chart", MinHeight = 220 };
        nameScope.Register("Chart", Chart);
        Grid.SetRow(Chart, 1);
        Chart.Bind(LineChart.SeriesProperty, new Binding("Series"));
        Chart.Bind(LineChart.ComparisonProperty, new Binding("ComparisonSeries"));
        Chart.Bind(LineChart.ReturnsProperty, new Binding("ReturnSeries"));
        Chart.Bind(LineChart.XMinProperty, new Binding("XMin"));
        Chart.Bind(LineChart.XMaxProperty, new Binding("XMax"));
        Chart.Bind(LineChart.YMaxProperty, new Binding("YMax"));
        Chart.Bind(LineChart.YMinProperty, new Binding("YMin"));
        Chart.Bind(LineChart.XTicksProperty, new Binding("XTicks"));
        Chart.Bind(LineChart.YTicksProperty, new Binding("YTicks"));
        Chart.Bind(LineChart.SnapsProperty, new Binding("Snaps"));
        Chart.Bind(LineChart.EndIsOpenProperty, new Binding("EndIsOpen"));
        Chart.Bind(LineChart.EndLabelProperty, new Binding("EndLabel"));
        Chart.Bind(LineChart.ShowEndGuideProperty, new Binding("ShowEndGuide"));
        Chart.Bind(LineChart.NowXProperty, new Binding("NowX"));
        Chart.Bind(LineChart.NowLabelProperty, new Binding("NowLabel"));
        // ChartEmpty supplies the text the chart shows when it has nothing to draw.
        Chart.Bind(LineChart.EmptyTextProperty, new Binding("ChartEmpty"));
        Chart.Bind(LineChart.SummaryProperty, new Binding("ChartSummary"));
        // The same ChartSummary string feeds both the chart's Summary property and its accessible
        // name.
        Chart.Bind(AutomationProperties.NameProperty, new Binding("ChartSummary"));
        body.Children.Add(Chart);

        card.Child = body;
        return card;
    }

    /// <summary>
    /// When visiblePath is null no binding is made, so IsVisible keeps its default of true.
    /// </summary>
    private static StackPanel BuildLegendEntry(LineSwatch swatch, string textPath, string visiblePath)
    {
        var entry = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        if (visiblePath != null)
        {
            entry.Bind(IsVisibleProperty, new Binding(visiblePath));
        }

        entry.Children.Add(swatch);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Classes.Add("hint");
        entry.Children.Add(text);

        return entry;
    }

    private Border BuildPaymentsCard()
    {
        // The right padding is zero while each child adds a 20-unit right margin. For the
        // scroller, that margin sits on the inner list, so its scrollbar can sit at the card's
        // right edge.
        var card = new Border { Padding = new Thickness(20, 18, 0, 14) };
        Grid.SetColumn(card, 1);
        card.Classes.Add("card");

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 10
        };

        var heading = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("Words[paid_title]"));
        BindResource(title, TextBlock.FontSizeProperty, "BrarivanFontBody");
        heading.Children.Add(title);

        var subtitle = new TextBlock { TextWrapping = TextWrapping.NoWrap };
        subtitle.Bind(TextBlock.TextProperty, new Binding("PaymentCaption"));
        subtitle.Classes.Add("hint");
        heading.Children.Add(subtitle);

        body.Children.Add(heading);

        // Top alignment lets a short list stay at its natural height instead of stretching across
        // the row. The horizontal scrollbar is disabled, so items are measured to the card's
        // width.
        var scroller = new ScrollViewer
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroller, 1);
        // The scroller and the empty box share row 1. One binds HasPayments and the other binds
        // its negation, so exactly one of them shows at a time.
        scroller.Bind(IsVisibleProperty, new Binding("HasPayments"));

        var paymentShares = new ItemsControl
        {
            Margin = new Thickness(0, 0, 20, 0),
            ItemsPanel = new FuncTemplate<Panel>(BuildPaymentSharesPanel),
            ItemTemplate = new FuncDataTemplate<PaymentShareRow>((_, _) => BuildPaymentShareItem())
        };
        paymentShares.Bind(ItemsControl.ItemsSourceProperty, new Binding("Payments"));
        scroller.Content = paymentShares;

        body.Children.Add(scroller);

        var empty = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 20, 0)
        };
        Grid.SetRow(empty, 1);
        empty.Bind(IsVisibleProperty, new Binding("!HasPayments"));
        BindResource(empty, Border.CornerRadiusProperty, "BrarivanRadiusControl");
        BindResource(empty, Border.BorderBrushProperty, "BrarivanBorderBrush");

        var emptyText = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        emptyText.Bind(TextBlock.TextProperty, new Binding("PaymentEmpty"));
        emptyText.Classes.Add("hint");
        empty.Child = emptyText;

        body.Children.Add(empty);

        // Only the top border is drawn, giving a divider line between the list and the footer. The
        // footer sits in the Auto row 2, so it stays at the card's bottom.
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Margin = new Thickness(0, 0, 20, 0)
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BorderBrushProperty, "BrarivanSurface3Brush");

        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var footnote = new TextBlock();
        footnote.Bind(TextBlock.TextProperty, new Binding("PaymentCount"));
        footnote.Classes.Add("hint");
        footerGrid.Children.Add(footnote);

        var total = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(total, 1);

        var totalLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        totalLabel.Bind(TextBlock.TextProperty, new Binding("Words[total]"));
        totalLabel.Classes.Add("hint");
        total.Children.Add(totalLabel);

        var totalValue = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        totalValue.Bind(TextBlock.TextProperty, new Binding("PaymentTotal"));
        // The tabular class is added so the total is styled apart from the hint text beside it.
        totalValue.Classes.Add("tabular");
        total.Children.Add(totalValue);

        footerGrid.Children.Add(total);
        footer.Child = footerGrid;

        body.Children.Add(footer);

        card.Child = body;
        return card;
    }

    /// <summary>
    /// Sits in row 2 with a span of 2, over the tiles and chart. It is shown when IsRefused is true
    /// and displays the Refusal text, aligned to the top.
    /// </summary>
    private static Border BuildEmptyState()
    {
        var emptyState = new Border { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(emptyState, 2);
        Grid.SetRowSpan(emptyState, 2);
        emptyState.Classes.Add("card");
        emptyState.Bind(IsVisibleProperty, new Binding("IsRefused"));

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Refusal"));
        emptyState.Child = text;

        return emptyState;
    }

    /// <summary>
    /// GetResourceObservable follows the key up the resource tree, so the property updates when the
    /// resource changes or the control moves to a scope that defines it differently.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
