/*
 * Builds in code the editor card for one pack of a product page. Plain binding paths read the pack
 * item's DataContext. OwnerBinding paths read the DataContext of the nearest ItemsControl
 * ancestor, which holds the labels, CanEdit and Currency. BuildPackBlock stacks a removed strip
 * and the editor in one Panel, and the item's IsRemoved and ShowsEditor flags pick which one is
 * visible. The editor holds a holds/quantity/remove row, a barcode/price row and a flags row,
 * assembled from small static helpers. Builders that attach click or focus handlers are instance
 * methods; the rest are static.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{
    /// <summary>
    /// Glyphs are chosen by numeric Symbol value rather than by enum member name, and are drawn
    /// through InlineIcon.
    /// </summary>
    private const Symbol UnitWarningSymbol = (Symbol)1080;
    private const Symbol ExistingPackSymbol = (Symbol)15;
    private const Symbol NewPackSymbol = (Symbol)112;
    private const Symbol BarcodeSymbol = (Symbol)1303;
    private const Symbol AlertSymbol = (Symbol)314;

    /// <summary>
    /// Both layers share one Panel cell, so they overlap rather than stack; only the item's
    /// visibility flags keep one of them hidden.
    /// </summary>
    private Control BuildPackBlock()
    {
        var block = new Border();
        block.Classes.Add("pack-block");
        // The "fresh" style class follows IsFresh on the item, so styles can mark the card while
        // that flag is true.
        block.BindClass("fresh", new Binding("IsFresh"), null!);

        var layers = new Panel();
        block.Child = layers;

        layers.Children.Add(BuildRemovedStrip());
        layers.Children.Add(BuildPackEditor());
        return block;
    }

    /// <summary>
    /// This strip is visible while the item's IsRemoved is true. It offers a hint and a link that
    /// runs OnUndoPack.
    /// </summary>
    private StackPanel BuildRemovedStrip()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, MinHeight = 40 };
        strip.Bind(Visual.IsVisibleProperty, new Binding("IsRemoved"));

        var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        hint.Bind(TextBlock.TextProperty, new Binding("RemovedHint"));
        hint.Classes.Add("hint");
        strip.Children.Add(hint);

        var undo = new Button();
        undo.Classes.Add("link");
        undo.Bind(ContentControl.ContentProperty, new Binding("UndoLabel"));
        undo.Click += OnUndoPack;
        // The undo link follows the owner's CanEdit, so on a read-only page the hint still shows
        // but nothing can be undone.
        undo.Bind(Visual.IsVisibleProperty, OwnerBinding("CanEdit"));
        strip.Children.Add(undo);

        return strip;
    }

    private StackPanel BuildPackEditor()
    {
        var editor = new StackPanel { Spacing = 12 };
        // Visibility comes from the item, but the enabled state comes from the owner. When CanEdit
        // is false, every input below is disabled, whatever its own IsEditable says, because a
        // disabled parent disables its descendants.
        editor.Bind(Visual.IsVisibleProperty, new Binding("ShowsEditor"));
        editor.Bind(InputElement.IsEnabledProperty, OwnerBinding("CanEdit"));

        // Column widths are * for holds, 200 for quantity and unit, and 32 for the remove button.
        // The quantity column and the remove button set Grid.Column 1 and 2 themselves, and the
        // holds column stays in column 0.
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,200,32"), ColumnSpacing = 10 };
        topRow.Children.Add(BuildHoldsColumn());
        topRow.Children.Add(BuildQuantityColumn());
        topRow.Children.Add(BuildRemoveButton());
        editor.Children.Add(topRow);

        // The barcode column fills the remaining width, and the price column is fixed at 150.
        // BuildPriceColumn places itself in column 1.
        var bottomRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,150"), ColumnSpacing = 10 };
        bottomRow.Children.Add(BuildBarcodeColumn());
        bottomRow.Children.Add(BuildPriceColumn());
        editor.Children.Add(bottomRow);

        editor.Children.Add(BuildFlagsRow());
        return editor;
    }

    private static StackPanel BuildHoldsColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(Header(OwnerBinding("PackHoldsLabel")));

        var picker = new PickerBox { IsPlain = true };
        picker.Bind(PickerBox.OptionsProperty, new Binding("HoldsOptions"));
        // The binding is TwoWay so that picking an option writes SelectedHolds back to the item.
        picker.Bind(PickerBox.SelectedOptionProperty, new Binding("SelectedHolds") { Mode = BindingMode.TwoWay });
        picker.Bind(PickerBox.PlaceholderProperty, OwnerBinding("PackHoldsPlaceholder"));
        picker.Bind(PickerBox.NoResultsTextProperty, OwnerBinding("PackHoldsNoResults"));
        picker.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        picker.Bind(PickerBox.BoxNameProperty, new Binding("HoldsBoxName"));
        column.Children.Add(picker);

        // The error line is shown only while HasHoldsError is true, and the extra "error" class
        // gives it error styling.
        var error = PackLine("HoldsError", "HasHoldsError");
        error.Classes.Add("error");
        column.Children.Add(error);

        return column;
    }

    private StackPanel BuildQuantityColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        Grid.SetColumn(column, 1);
        column.Children.Add(Header(OwnerBinding("PackQuantityLabel")));

        // The quantity box is fixed at 64 wide and the unit combo takes the rest. The warning icon
        // sits in an Auto column, so it takes no width while hidden.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*,Auto"), ColumnSpacing = 8 };

        var quantity = new ValidatedTextBox { Kind = InputKind.Integer };
        quantity.BindClass("invalid", new Binding("IsQuantityInvalid"), null!);
        quantity.Bind(TextBox.TextProperty, new Binding("QuantityText") { Mode = BindingMode.TwoWay });
        // IsQuantityLocked makes the box read-only rather than disabled, so the value can still be
        // focused and selected but not typed over.
        quantity.Bind(TextBox.IsReadOnlyProperty, new Binding("IsQuantityLocked"));
        quantity.Bind(TextBox.PlaceholderTextProperty, OwnerBinding("PackQuantityPlaceholder"));
        quantity.Bind(AutomationProperties.NameProperty, new Binding("QuantityName"));
        row.Children.Add(quantity);

        var unit = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(unit, 1);
        unit.Bind(ItemsControl.ItemsSourceProperty, new Binding("UnitChoices"));
        ComboBoxSearch.SetDynamic(unit, true);
        unit.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedUnit") { Mode = BindingMode.TwoWay, Converter = KeepSelection.Instance });
        unit.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        unit.Bind(AutomationProperties.NameProperty, new Binding("UnitName"));
        // Each unit choice is drawn by BuildPackChoiceItem. The template ignores its data argument
        // and relies on the inherited DataContext, so a PackHoldsChoice needs a Name.
        unit.ItemTemplate = new FuncDataTemplate<PackHoldsChoice>((_, _) => BuildPackChoiceItem());
        row.Children.Add(unit);

        var warning = InlineIcon(UnitWarningSymbol);
        Grid.SetColumn(warning, 2);
        warning.VerticalAlignment = VerticalAlignment.Center;
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasUnitWarning"));
        warning.Bind(ToolTip.TipProperty, new Binding("UnitWarning"));
        warning.Bind(AutomationProperties.NameProperty, new Binding("UnitWarning"));
        row.Children.Add(warning);

        column.Children.Add(row);

        // This line does not use PackLine. It is visible whenever QuantityError is non-empty, and
        // the "error" class is toggled separately by IsQuantityError. For example, non-empty text
        // with IsQuantityError false shows as a plain pack-line note.
        var error = new TextBlock();
        error.Bind(TextBlock.TextProperty, new Binding("QuantityError"));
        error.Classes.Add("pack-line");
        error.BindClass("error", new Binding("IsQuantityError"), null!);
        error.Bind(Visual.IsVisibleProperty,
            new Binding("QuantityError") { Converter = StringConverters.IsNotNullOrEmpty });
        column.Children.Add(error);

        return column;
    }

    private Button BuildRemoveButton()
    {
        // Top alignment and a 22 top margin push the button below the height of the neighbouring
        // column headers, so it sits level with the inputs.
        var remove = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 22, 0, 0),
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("icon");
        remove.Classes.Add("quiet");
        remove.Classes.Add("compact");
        remove.Click += OnRemovePack;
        remove.Bind(Visual.IsVisibleProperty, OwnerBinding("CanEdit"));
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        remove.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));

        // The two icons have opposite bindings, IsExisting and !IsExisting, so exactly one of them
        // shows. One glyph marks an existing pack and the other a new one.
        var icons = new Panel();

        var existingIcon = InlineIcon(ExistingPackSymbol);
        existingIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExisting"));
        icons.Children.Add(existingIcon);

        var newIcon = InlineIcon(NewPackSymbol);
        newIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExisting"));
        icons.Children.Add(newIcon);

        remove.Content = icons;
        return remove;
    }

    private StackPanel BuildBarcodeColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(Header(OwnerBinding("PackBarcodeLabel")));

        // ValidatedTextBox gets the Barcode kind. The Tag string is a fixed marker on this box.
        var barcode = new ValidatedTextBox { Tag = "pack-barcode", Kind = InputKind.Barcode };
        barcode.BindClass("invalid", new Binding("IsBarcodeInvalid"), null!);
        barcode.Bind(TextBox.TextProperty, new Binding("Barcode") { Mode = BindingMode.TwoWay });
        barcode.Bind(TextBox.IsReadOnlyProperty, new Binding("IsBarcodeLocked"));
        barcode.Bind(TextBox.PlaceholderTextProperty, new Binding("BarcodePlaceholder"));
        barcode.Bind(ToolTip.TipProperty, new Binding("BarcodeTip"));
        // Typed text flows back through the TwoWay Barcode binding, and leaving the box also runs
        // OnPackBarcodeLostFocus.
        barcode.LostFocus += OnPackBarcodeLostFocus;
        barcode.Bind(AutomationProperties.NameProperty, new Binding("BarcodeName"));

        var iconHolder = new Border { Child = new SymbolIcon { Symbol = BarcodeSymbol } };
        iconHolder.Classes.Add("input-icon");
        // The barcode glyph sits inside the box on its left, wrapped in a Border so that the
        // "input-icon" style applies.
        barcode.InnerLeftContent = iconHolder;
        column.Children.Add(barcode);

        // This row uses the same IsBarcodeInvalid flag that adds the box's "invalid" class, so the
        // message and the box styling appear and clear together.
        var error = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        error.Bind(Visual.IsVisibleProperty, new Binding("IsBarcodeInvalid"));
        error.Children.Add(StatusIcon("BrarivanDangerTextBrush"));

        var errorText = new TextBlock();
        errorText.Bind(TextBlock.TextProperty, new Binding("BarcodeError"));
        errorText.Classes.Add("pack-line");
        errorText.Classes.Add("error");
        error.Children.Add(errorText);
        column.Children.Add(error);

        // The link is left-aligned so that it does not stretch across the column. It appears only
        // while CanOpenHolder is true.
        var openHolder = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        openHolder.Classes.Add("link");
        openHolder.Bind(ContentControl.ContentProperty, new Binding("OpenHolderLabel"));
        openHolder.Bind(Visual.IsVisibleProperty, new Binding("CanOpenHolder"));
        openHolder.Click += OnOpenPackHolder;
        column.Children.Add(openHolder);

        return column;
    }

    private static StackPanel BuildPriceColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        Grid.SetColumn(column, 1);

        // The header is right-aligned to match the right-aligned amount lines below it.
        var header = Header(OwnerBinding("PackPriceLabel"));
        header.HorizontalAlignment = HorizontalAlignment.Right;
        column.Children.Add(header);

        var price = new AffixBox { Kind = InputKind.Money, Inset = true };
        price.Bind(AffixBox.TextProperty, new Binding("PriceText") { Mode = BindingMode.TwoWay });
        price.Bind(AffixBox.PlaceholderTextProperty, new Binding("PricePlaceholder"));
        // The currency symbol, and whether it goes before the number, come from the owner. Every
        // pack in the list therefore shows the same currency.
        price.Bind(AffixBox.AffixProperty, OwnerBinding("Currency.Symbol"));
        price.Bind(AffixBox.AffixBeforeProperty, OwnerBinding("Currency.SymbolBefore"));
        price.Bind(AffixBox.BoxNameProperty, new Binding("PriceName"));
        column.Children.Add(price);

        var priceError = PackLine("PriceError", "HasPriceError");
        priceError.Classes.Add("error");
        priceError.TextAlignment = TextAlignment.Right;
        column.Children.Add(priceError);

        // Unit price and savings are separate PackLines, each with its own visibility flag, so
        // either can show alone.
        var unitPrice = PackLine("UnitPriceText", "ShowsUnitPrice");
        unitPrice.TextAlignment = TextAlignment.Right;
        column.Children.Add(unitPrice);

        var savings = PackLine("SavingsText", "ShowsSavings");
        savings.TextAlignment = TextAlignment.Right;
        // Forcing LeftToRight keeps the order of the savings text even when the page flows right
        // to left.
        savings.FlowDirection = FlowDirection.LeftToRight;
        column.Children.Add(savings);

        // The warning row mirrors the barcode error row, but it is right-aligned and uses the
        // warning brush instead of the danger brush.
        var warning = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasPriceWarning"));
        warning.Children.Add(StatusIcon("BrarivanWarningTextBrush"));

        var warningText = new TextBlock();
        warningText.Bind(TextBlock.TextProperty, new Binding("PriceWarning"));
        warningText.Classes.Add("pack-line");
        warningText.Classes.Add("warn");
        warning.Children.Add(warningText);
        column.Children.Add(warning);

        return column;
    }

    private static StackPanel BuildFlagsRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        row.Children.Add(Flag("IsSellable", "PackSellableLabel", "SellableName"));
        row.Children.Add(Flag("IsPurchasable", "PackPurchasableLabel", "PurchasableName"));
        return row;
    }

    /// <summary>
    /// The checked state is two-way on the item and the label is shared from the owner. The
    /// automation name comes from the item, so each pack's box can carry its own accessible name.
    /// </summary>
    private static CheckBox Flag(string checkedPath, string labelPath, string namePath)
    {
        var flag = new CheckBox();
        flag.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
        flag.Bind(ContentControl.ContentProperty, OwnerBinding(labelPath));
        flag.Bind(AutomationProperties.NameProperty, new Binding(namePath));
        return flag;
    }

    /// <summary>
    /// Column headers get their text from a caller-supplied binding, usually an OwnerBinding, and
    /// all carry the "pack-head" class.
    /// </summary>
    private static TextBlock Header(Binding text)
    {
        var header = new TextBlock();
        header.Bind(TextBlock.TextProperty, text);
        header.Classes.Add("pack-head");
        return header;
    }

    /// <summary>
    /// A one-line text with the "pack-line" class, whose text and visibility each come from a path
    /// on the item.
    /// </summary>
    private static TextBlock PackLine(string textPath, string visiblePath)
    {
        var line = new TextBlock();
        line.Bind(TextBlock.TextProperty, new Binding(textPath));
        line.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        line.Classes.Add("pack-line");
        return line;
    }

    /// <summary>
    /// The size comes from the BrarivanIconInline resource as an observable, so the icon follows
    /// later changes to that resource instead of reading it once.
    /// </summary>
    private static SymbolIcon InlineIcon(Symbol symbol)
    {
        var icon = new SymbolIcon { Symbol = symbol };
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        return icon;
    }

    /// <summary>
    /// Every status icon uses the same alert glyph, tinted by brushKey. The barcode error passes
    /// the danger brush and the price warning passes the warning brush.
    /// </summary>
    private static SymbolIcon StatusIcon(string brushKey)
    {
        var icon = InlineIcon(AlertSymbol);
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(brushKey));
        icon.VerticalAlignment = VerticalAlignment.Top;
        return icon;
    }

    /// <summary>
    /// The path is resolved against DataContext of the nearest ItemsControl ancestor. For example,
    /// OwnerBinding("CanEdit") reads DataContext.CanEdit of the list that hosts the card. With
    /// nested ItemsControls, the closest one wins, and outside any ItemsControl the binding finds
    /// no source.
    /// </summary>
    private static Binding OwnerBinding(string path) =>
        new($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };

    /// <summary>A pack a unit can be bought or sold as, by its name.</summary>
    private static Control BuildPackChoiceItem()
    {
        // Long names are cut with an ellipsis, so they fit the width of the combo.
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
