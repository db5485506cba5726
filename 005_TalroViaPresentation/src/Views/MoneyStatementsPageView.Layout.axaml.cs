/*
 * Builds the page's controls in code, all bound by name to the data context. The left cell shows
 * one of two views depending on IsAllTime, and the drill panel sits on the right.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Money Statements report page.
/// </summary>
public sealed partial class MoneyStatementsPageView : UserControl
{
    /// <summary>
    /// Names are registered as each control is made, but the scope is attached to this view and
    /// completed only after the last one.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        MinWidth = 830;

        var figure = new Style(x => x.OfType<TextBlock>().Class("figure"));
        figure.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        figure.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        figure.Setters.Add(new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("+tnum") }));
        figure.Setters.Add(new Setter(Visual.FlowDirectionProperty, FlowDirection.LeftToRight));
        Styles.Add(figure);

        var strong = new Style(x => x.OfType<TextBlock>().Class("strong"));
        strong.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
        Styles.Add(strong);

        var bigProfit = new Style(x => x.OfType<TextBlock>().Class("big-profit"));
        bigProfit.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanBrandTextBrush")));
        Styles.Add(bigProfit);

        var bigLoss = new Style(x => x.OfType<TextBlock>().Class("big-profit").Class("loss"));
        bigLoss.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanDangerTextBrush")));
        Styles.Add(bigLoss);

        var statementRow = new Style(x => x.OfType<Button>().Class("stmt-row"));
        statementRow.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        statementRow.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        statementRow.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        statementRow.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        statementRow.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        statementRow.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        statementRow.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));
        Styles.Add(statementRow);

        var statementRowHover = new Style(x => x.OfType<Button>().Class("stmt-row").Class(":pointerover").Template().OfType<ContentPresenter>());
        statementRowHover.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")));
        Styles.Add(statementRowHover);

        var child = new Style(x => x.OfType<StackPanel>().Class("child"));
        child.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(28, 0, 0, 0)));
        Styles.Add(child);

        var band = new Style(x => x.OfType<Border>().Class("band"));
        band.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")));
        Styles.Add(band);

        var ruleTop = new Style(x => x.OfType<Border>().Class("rule-top"));
        ruleTop.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderStrongBrush")));
        ruleTop.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 2, 0, 0)));
        Styles.Add(ruleTop);

        DataTemplates.Add(new FuncDataTemplate<MoneyStatementCard>((_, _) => BuildStatementCard()));

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Content = root;

        var lineSurface = new ContentControl { Name = "LineSurface" };
        names.Register("LineSurface", lineSurface);
        Grid.SetColumn(lineSurface, 0);
        lineSurface.Bind(ContentControl.ContentProperty, new Binding("LineRowsAvailable"));
        lineSurface.Bind(IsVisibleProperty, new Binding("IsAllTime"));
        root.Children.Add(lineSurface);

        var page = new ScrollingPage();
        Grid.SetColumn(page, 0);
        // The statements, the sheet of what the shop owns and the trial balance all stand on this page; only the
        // all-time lines take its place.
        page.Bind(IsVisibleProperty, new Binding("!IsAllTime"));
        var column = new StackPanel { Spacing = 16 };
        page.Content = column;
        root.Children.Add(page);

        var periods = new ChipTabs();
        periods.Classes.Add("underline");
        periods.Bind(ChipTabs.ItemsSourceProperty, new Binding("Periods"));
        periods.Bind(ChipTabs.SelectedOptionProperty, new Binding("SelectedPeriod") { Mode = BindingMode.TwoWay });
        periods.Bind(ChipTabs.AccessibleNameProperty, new Binding("StatementsAutomationName"));
        periods.Bind(IsVisibleProperty, new Binding("ShowPeriodChips"));
        column.Children.Add(periods);

        var demoStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        demoStrip.Bind(IsVisibleProperty, new Binding("ShowDemoStrip"));
        column.Children.Add(demoStrip);

        var trialBack = new Button { Name = "TrialBack" };
        names.Register("TrialBack", trialBack);
        trialBack.Classes.Add("link");
        trialBack.Click += OnTrialBackClicked;
        trialBack.Bind(AutomationProperties.NameProperty, new Binding("DemoBackChipLabel"));
        trialBack.Content = IconLabel(Symbol.ArrowLeft, "DemoBackChipLabel");
        demoStrip.Children.Add(trialBack);

        var demoPeriod = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        demoPeriod.Bind(TextBlock.TextProperty, new Binding("DemoPeriodLabel"));
        demoPeriod.Classes.Add("strong");
        demoPeriod.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("BrarivanFontSubhead"));
        demoStrip.Children.Add(demoPeriod);

        var demoStatus = new StatusPill { Tone = StatusTone.Info, VerticalAlignment = VerticalAlignment.Center };
        demoStatus.Bind(StatusPill.TextProperty, new Binding("DemoStatusLabel"));
        demoStrip.Children.Add(demoStatus);

        var periodRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 16 };
        periodRow.Classes.Add("form-page");
        column.Children.Add(periodRow);

        var picker = new DurationPicker();
        picker.Bind(DurationPicker.ViewModelProperty, new Binding("Picker"));
        periodRow.Children.Add(picker);

        var trialLink = new Button { Name = "TrialLink" };
        names.Register("TrialLink", trialLink);
        Grid.SetColumn(trialLink, 2);
        trialLink.Classes.Add("link");
        trialLink.Click += OnTrialLinkClicked;
        trialLink.Bind(IsVisibleProperty, new Binding("DemoModeLinkVisible"));
        trialLink.Bind(AutomationProperties.NameProperty, new Binding("DemoModeLinkLabel"));
        trialLink.Content = IconLabel(Symbol.Money, "DemoModeLinkLabel");
        periodRow.Children.Add(trialLink);

        var linkMessage = new InlineNotice { Tone = InlineNoticeTone.Danger };
        linkMessage.Bind(InlineNotice.TextProperty, new Binding("DemoModeLinkMessage"));
        linkMessage.Bind(IsVisibleProperty, new Binding("DemoModeLinkMessageVisible"));
        column.Children.Add(linkMessage);

        var demoCards = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildDemoCard()),
        };
        demoCards.Bind(ItemsControl.ItemsSourceProperty, new Binding("DemoSummaryCards"));
        demoCards.Bind(IsVisibleProperty, new Binding("IsDemoMode"));
        column.Children.Add(demoCards);

        var demoStatusNotice = new InlineNotice { Tone = InlineNoticeTone.Positive };
        demoStatusNotice.Bind(InlineNotice.LeadProperty, new Binding("DemoStatusTitle"));
        demoStatusNotice.Bind(InlineNotice.TextProperty, new Binding("DemoStatusDetail"));
        demoStatusNotice.Bind(IsVisibleProperty, new Binding("HasDemoStatus"));
        column.Children.Add(demoStatusNotice);

        var tiles = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildTilesPanel),
            ItemTemplate = new FuncDataTemplate<MoneyStatementTile>((_, _) => BuildStatementTile()),
        };
        tiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("SummaryCards"));
        tiles.Bind(IsVisibleProperty, new Binding("ShowSummaryCards"));
        column.Children.Add(tiles);

        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        cards.Bind(IsVisibleProperty, new Binding("PLNumbersVisible"));
        column.Children.Add(cards);

        var profitCard = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
        profitCard.Bind(ContentControl.ContentProperty, new Binding("ProfitCard"));
        profitCard.Bind(Grid.ColumnSpanProperty, new Binding("ProfitSpanColumns"));
        cards.Children.Add(profitCard);

        var positionCard = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(positionCard, 1);
        positionCard.Bind(ContentControl.ContentProperty, new Binding("PositionCard"));
        positionCard.Bind(IsVisibleProperty, new Binding("ShowPositionCard"));
        cards.Children.Add(positionCard);

        var position = new TitledCard();
        position.Bind(IsVisibleProperty, new Binding("IsPositionReport"));
        var positionBody = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 24 };
        position.Content = positionBody;
        column.Children.Add(position);

        var positionLeft = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        positionBody.Children.Add(positionLeft);

        var balanceAsOf = new TextBlock { TextWrapping = TextWrapping.Wrap };
        balanceAsOf.Bind(TextBlock.TextProperty, new Binding("BalanceAsOf"));
        positionLeft.Children.Add(balanceAsOf);

        var positionBars = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildBarsPanel),
            ItemTemplate = new FuncDataTemplate<MoneyStatementTie>((_, _) => BuildPositionBar()),
        };
        positionBars.Bind(ItemsControl.ItemsSourceProperty, new Binding("PositionBars"));
        positionLeft.Children.Add(positionBars);

        var positionTies = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MoneyStatementTie>((_, _) => BuildPositionTie()),
        };
        positionTies.Bind(ItemsControl.ItemsSourceProperty, new Binding("PositionTies"));
        positionTies.Bind(IsVisibleProperty, new Binding("HasPositionTies"));
        positionLeft.Children.Add(positionTies);

        var positionRight = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(positionRight, 1);
        positionRight.Bind(IsVisibleProperty, new Binding("ShowBigFigure"));
        positionBody.Children.Add(positionRight);

        var bigFigure = new TextBlock { Name = "BigFigureText" };
        names.Register("BigFigureText", bigFigure);
        bigFigure.Bind(TextBlock.TextProperty, new Binding("BigFigure"));
        bigFigure.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("BrarivanFontTitle"));
        bigFigure.Classes.Add("figure");
        bigFigure.Classes.Add("strong");
        bigFigure.Classes.Add("big-profit");
        bigFigure.BindClass("loss", new Binding("BigFigureIsLoss"), null!);
        positionRight.Children.Add(bigFigure);

        var bigFigureCaption = new TextBlock();
        bigFigureCaption.Bind(TextBlock.TextProperty, new Binding("BigFigureCaption"));
        bigFigureCaption.Classes.Add("hint");
        bigFigureCaption.Classes.Add("figure");
        positionRight.Children.Add(bigFigureCaption);

        var drillPanel = new Border { Name = "DrillPanel", Width = 380, BorderThickness = new Thickness(1, 0, 0, 0) };
        names.Register("DrillPanel", drillPanel);
        Grid.SetColumn(drillPanel, 1);
        drillPanel.Bind(IsVisibleProperty, new Binding("IsDrillVisible"));
        drillPanel.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceCardBrush"));
        drillPanel.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSubtleBrush"));
        drillPanel.Bind(AutomationProperties.NameProperty, new Binding("DetailTitle"));
        root.Children.Add(drillPanel);

        var drill = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(16),
            RowSpacing = 12,
        };
        drillPanel.Child = drill;

        var drillHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        drill.Children.Add(drillHeader);

        var drillTitles = new StackPanel { Spacing = 2 };
        drillHeader.Children.Add(drillTitles);

        var drillTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        drillTitle.Bind(TextBlock.TextProperty, new Binding("DrillTitle"));
        drillTitle.Classes.Add("strong");
        drillTitle.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("BrarivanFontSubhead"));
        drillTitles.Children.Add(drillTitle);

        var drillSubtitle = new TextBlock();
        drillSubtitle.Bind(TextBlock.TextProperty, new Binding("DetailSubtitle"));
        drillSubtitle.Classes.Add("hint");
        drillTitles.Children.Add(drillSubtitle);

        var drillClose = new Button { Name = "DrillClose", VerticalAlignment = VerticalAlignment.Top };
        names.Register("DrillClose", drillClose);
        Grid.SetColumn(drillClose, 1);
        drillClose.Classes.Add("secondary");
        drillClose.Classes.Add("compact");
        drillClose.Click += OnDrillCloseClicked;
        drillClose.Bind(AutomationProperties.NameProperty, new Binding("CloseDetailLabel"));
        drillClose.Content = IconLabel(Symbol.Dismiss, "CloseDetailLabel");
        drillHeader.Children.Add(drillClose);

        var drillColumns = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        Grid.SetRow(drillColumns, 1);
        drillColumns.Bind(IsVisibleProperty, new Binding("DetailHasHeader"));
        drill.Children.Add(drillColumns);

        var dateHeader = new Button { Width = 150, HorizontalContentAlignment = HorizontalAlignment.Left };
        dateHeader.Classes.Add("compact");
        dateHeader.Classes.Add("sellytable-sort");
        dateHeader.Click += OnDrillDateClicked;
        dateHeader.Bind(AutomationProperties.NameProperty, new Binding("DrillDateHeader"));
        drillColumns.Children.Add(dateHeader);

        var dateHeaderContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        dateHeader.Content = dateHeaderContent;

        var dateHeaderText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        dateHeaderText.Bind(TextBlock.TextProperty, new Binding("DrillDateHeader"));
        dateHeaderText.Classes.Add("hint");
        dateHeaderText.Classes.Add("strong");
        dateHeaderContent.Children.Add(dateHeaderText);

        var sortIndicator = new Avalonia.Controls.Shapes.Path();
        sortIndicator.Classes.Add("sellytable-sort-indicator");
        sortIndicator.BindClass("ascending", new Binding("DrillOrderAscending"), null!);
        sortIndicator.BindClass("descending", new Binding("DrillOrderDescending"), null!);
        dateHeaderContent.Children.Add(sortIndicator);

        var memoHeader = new TextBlock();
        Grid.SetColumn(memoHeader, 1);
        memoHeader.Bind(TextBlock.TextProperty, new Binding("DrillMemoHeader"));
        memoHeader.Classes.Add("hint");
        memoHeader.Classes.Add("strong");
        drillColumns.Children.Add(memoHeader);

        var amountHeader = new TextBlock { Width = 96 };
        Grid.SetColumn(amountHeader, 2);
        amountHeader.Bind(TextBlock.TextProperty, new Binding("DrillAmountHeader"));
        amountHeader.Classes.Add("hint");
        amountHeader.Classes.Add("strong");
        amountHeader.Classes.Add("figure");
        drillColumns.Children.Add(amountHeader);

        var drillScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(drillScroll, 2);
        drill.Children.Add(drillScroll);

        var drillRows = new StackPanel { Spacing = 0 };
        drillScroll.Content = drillRows;

        var drillEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap };
        drillEmpty.Bind(TextBlock.TextProperty, new Binding("DrillEmptyText"));
        drillEmpty.Classes.Add("hint");
        drillEmpty.Bind(IsVisibleProperty, new Binding("IsDrillEmpty"));
        drillRows.Children.Add(drillEmpty);

        var drillItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MoneyStatementDrillRow>((_, _) => BuildDrillRow()),
        };
        drillItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("DrillRows"));
        drillRows.Children.Add(drillItems);

        var drillCaption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(drillCaption, 3);
        drillCaption.Bind(TextBlock.TextProperty, new Binding("DrillCaption"));
        drillCaption.Classes.Add("hint");
        drillCaption.Bind(IsVisibleProperty, new Binding("HasDrillCaption"));
        drill.Children.Add(drillCaption);

        NameScope.SetNameScope(this, names);
        names.Complete();

        static StackPanel IconLabel(Symbol symbol, string labelPath)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var icon = new SymbolIcon { Symbol = symbol };
            icon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty, new DynamicResourceExtension("BrarivanIconInline"));
            label.Children.Add(icon);
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding(labelPath));
            label.Children.Add(text);
            return label;
        }
    }
}
