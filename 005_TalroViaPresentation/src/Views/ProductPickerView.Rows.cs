using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The picker's result list: a capped, scrolling, virtualised list of result rows, each row a button.</summary>
public partial class ProductPickerView
{
    /// <summary>The result list, kept so the highlighted row can be scrolled into view.</summary>
    private ItemsControl? PickerResults;

    /// <summary>Results scroll inside a list capped at 460 high, never sideways.</summary>
    private static FuncControlTemplate<ItemsControl> CreateResultsTemplate() => new((owner, scope) =>
    {
        var presenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        scope.Register(presenter.Name, presenter);
        return new ScrollViewer
        {
            MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = presenter,
        };
    });

    /// <summary>Only the rows in view are built.</summary>
    private static FuncTemplate<Panel?> CreateResultsItemsPanel() => new(() => new VirtualizingStackPanel());

    /// <summary>
    /// One result: a divider between groups, the "show all" link, or a product, family or option row — its name with
    /// the matched part marked, its detail and option chips, the pack it is sold in, and its stock and price at the end.
    /// </summary>
    private FuncDataTemplate<SearchResultViewModel> CreateResultItemTemplate() => new((_, _) =>
    {
        var divider = new Border { Child = Bound(new TextBlock(), "DividerText") };
        divider.Classes.Add("picker-divider");
        divider.Bind(IsVisibleProperty, new Binding("IsDividerRow"));

        var showAll = new TextBlock();
        showAll.Bind(TextBlock.TextProperty, new Binding("ShowAllLinkText"));
        showAll.Classes.Add("link");
        var showing = Bound(new TextBlock(), "ShowingText");
        showing.Classes.Add("hint");
        var showAllRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { showing, showAll } };
        showAllRow.Bind(IsVisibleProperty, new Binding("IsShowAllRow"));

        var closed = new SymbolIcon { Symbol = Symbol.ChevronRight };
        closed.Bind(IsVisibleProperty, new Binding("ShowsClosedChevron"));
        var open = new SymbolIcon { Symbol = Symbol.ChevronDown };
        open.Bind(IsVisibleProperty, new Binding("ShowsOpenChevron"));
        var packMark = new Border { Width = 4, CornerRadius = new CornerRadius(2) };
        packMark.Classes.Add("pack-mark");
        packMark.Bind(IsVisibleProperty, new Binding("HasPackLabel"));
        var lead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { packMark, closed, open } };

        var name = new HighlightText { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(HighlightText.SegmentsProperty, new Binding("NameSegments"));
        name.Bind(HighlightText.LeadLabelProperty, new Binding("LeadLabel"));
        var detail = new HighlightText { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("hint");
        detail.Bind(HighlightText.SegmentsProperty, new Binding("DetailSegments"));
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
            ItemTemplate = new FuncDataTemplate<OptionChip>((_, _) =>
            {
                var text = new HighlightText { TextWrapping = TextWrapping.NoWrap };
                text.Bind(HighlightText.SegmentsProperty, new Binding("Segments"));
                var chip = new Border { Child = text };
                chip.Classes.Add("option-chip");
                return chip;
            }),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("OptionChips"));
        chips.Bind(IsVisibleProperty, new Binding("HasOptions"));
        var family = new Border { Child = Bound(new TextBlock(), "FamilyChip") };
        family.Classes.Add("family-chip");
        family.Bind(IsVisibleProperty, new Binding("IsFamilyRow"));
        var blocked = Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, "BlockedReason");
        blocked.Classes.Add("warning");
        blocked.Bind(IsVisibleProperty, new Binding("HasBlockedReason"));
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { name, detail, chips, family, blocked } };
        Grid.SetColumn(words, 1);

        var packLabel = new Border { Child = Bound(new TextBlock(), "PackLabel"), VerticalAlignment = VerticalAlignment.Center };
        packLabel.Classes.Add("pack-label");
        packLabel.Bind(IsVisibleProperty, new Binding("HasPackLabel"));
        Grid.SetColumn(packLabel, 2);

        var stock = Bound(new TextBlock { HorizontalAlignment = HorizontalAlignment.Right }, "StockText");
        stock.Bind(IsVisibleProperty, new Binding("HasStock"));
        var condition = Bound(new TextBlock { HorizontalAlignment = HorizontalAlignment.Right }, "StockConditionLabel");
        condition.Classes.Add("hint");
        condition.Bind(IsVisibleProperty, new Binding("HasStockCondition"));
        var stockPart = new StackPanel { Spacing = 2, Children = { stock, condition } };
        stockPart.Classes.Add("stock-part");
        var price = Bound(new TextBlock { FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right, FlowDirection = FlowDirection.LeftToRight }, "PriceText");
        var perUnit = Bound(new TextBlock { HorizontalAlignment = HorizontalAlignment.Right }, "PerUnitText");
        perUnit.Classes.Add("hint");
        perUnit.Bind(IsVisibleProperty, new Binding("HasPerUnit"));
        var pricePart = new StackPanel { Spacing = 2, Children = { price, perUnit } };
        pricePart.Classes.Add("price-part");
        var right = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { stockPart, pricePart },
        };
        right.Classes.Add("right-block");
        Grid.SetColumn(right, 3);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10,
            Children = { lead, words, packLabel, right },
        };
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Focusable = false,
            Content = row,
        };
        button.Classes.Add("picker-row");
        button.Bind(TagProperty, new Binding("RowKey"));
        button.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = Avalonia.Data.Converters.BoolConverters.And,
            Bindings = { new Binding("!IsDividerRow"), new Binding("!IsShowAllRow") },
        });
        button.Bind(IsEnabledProperty, new Binding("IsSelectable"));
        button.BindClass("selected", new Binding("IsSelected"), null!);
        button.BindClass("out-of-stock", new Binding("IsOutOfStock"), null!);
        button.BindClass("pack0", new Binding("IsPackLevel0"), null!);
        button.BindClass("pack1", new Binding("IsPackLevel1"), null!);
        button.BindClass("pack2", new Binding("IsPackLevel2"), null!);
        button.BindClass("pack3", new Binding("IsPackLevel3"), null!);
        button.Click += OnResultChosen;
        button.PointerMoved += OnResultPointerMoved;

        return new Panel { Children = { divider, showAllRow, button } };
    });

    private static TextBlock Bound(TextBlock text, string path)
    {
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
