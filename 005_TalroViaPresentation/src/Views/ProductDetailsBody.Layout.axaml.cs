/*
 * Builds the whole product details view in code rather than markup. InitializeComponent first adds
 * the control's class styles, then assembles each section from small factory helpers and sets the
 * result as Content. Text, list items and visibility are all binding paths resolved against the
 * DataContext. Sizes, brushes and radii are dynamic resource keys, so theme changes reach them.
 * Each section is wrapped by Section, whose IsVisible follows a boolean flag path, and the
 * OptionGrid field is registered in a name scope at the end so it can be looked up by name.
 */
using Avalonia;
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
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The content of the product details view: picture, name and status, prices,
/// identity fields, stock places, option grid, packs, lots, units and barcodes.
/// Each section is shown only when the bound details carry data for it.
/// </summary>
public sealed partial class ProductDetailsBody : UserControl
{
    /// <summary>
    /// Holds null until InitializeComponent assigns it. Its item panel comes from
    /// CreateOptionGridPanel.
    /// </summary>
    private ItemsControl OptionGrid = null!;


    /// <summary>
    /// Sections are stacked in reading order inside the details panel, whose visibility follows
    /// HasProduct. EmptyText sits above it and follows IsEmpty. The name scope is registered only
    /// after OptionGrid is assigned; registering it earlier would store the null placeholder.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        // Picture well with a placeholder icon when the product has no image.
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6) };
        BindPath(image, Image.SourceProperty, "Image");
        Visible(image, "Image", ObjectConverters.IsNotNull);

        var placeholder = new SymbolIcon
        {
            Symbol = Symbol.Image,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(placeholder, SymbolIcon.FontSizeProperty, "BrarivanIconTile");
        BindResource(placeholder, SymbolIcon.ForegroundProperty, "TextMutedBrush");
        Visible(placeholder, "Image", ObjectConverters.IsNull);

        var picture = new Border
        {
            Width = 76,
            Height = 76,
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Panel { Children = { image, placeholder } }
        };
        BindResource(picture, Border.CornerRadiusProperty, "BrarivanRadiusControl");
        BindResource(picture, Border.BackgroundProperty, "BrarivanPictureWellBrush");
        BindResource(picture, Border.BorderBrushProperty, "BorderSubtleBrush");

        // Name, subtitle and status pills.
        var name = BoundText("Name");
        BindResource(name, TextBlock.FontSizeProperty, "BrarivanFontSection");
        name.FontWeight = FontWeight.Bold;
        name.TextWrapping = TextWrapping.Wrap;

        var subtitle = BoundText("Subtitle", "hint");
        subtitle.TextWrapping = TextWrapping.Wrap;

        var status = new StatusPill();
        BindPath(status, StatusPill.TextProperty, "StatusText");
        BindPath(status, StatusPill.ToneProperty, "StatusTone");

        var kind = new StatusPill { Tone = StatusTone.Info };
        BindPath(kind, StatusPill.TextProperty, "KindText");
        Visible(kind, "HasKind");

        var titleBlock = new StackPanel
        {
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 4,
            Children =
            {
                name,
                subtitle,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children = { status, kind }
                }
            }
        };
        Grid.SetColumn(titleBlock, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children = { picture, titleBlock }
        };

        // Prices.
        var price = BoundText("PriceText", "metric", "num");
        price.VerticalAlignment = VerticalAlignment.Bottom;
        price.Margin = new Thickness(0, 0, 12, 0);

        var unitPrice = Visible(BoundText("UnitPriceText", "hint", "num"), "HasUnitPrice");
        unitPrice.VerticalAlignment = VerticalAlignment.Bottom;

        var prices = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { price, unitPrice }
        };

        var money = Visible(new UniformGrid
        {
            Columns = 2,
            Children =
            {
                Visible(Field("CostLabel", "CostText", "num"), "HasCost"),
                Visible(Field("MarginLabel", "MarginText", "num"), "HasMargin")
            }
        }, "HasMoney");

        // Identity fields.
        var code = Field("CodeLabel", "CodeText");
        code.Margin = new Thickness(0, 0, 0, 10);
        var category = Field("CategoryLabel", "CategoryText");
        category.Margin = new Thickness(0, 0, 0, 10);

        var identity = Visible(new UniformGrid
        {
            Columns = 2,
            Children =
            {
                code,
                category,
                Field("BrandLabel", "BrandText"),
                Field("SupplierLabel", "SupplierText")
            }
        }, "HasIdentity");

        // Stock places.
        var places = RowList<DetailPlaceRow>("Places", BuildPlaceRow);
        places.ItemsPanel = new FuncTemplate<Panel?>(CreatePlacesPanel);

        var placesSection = Section(8, "HasPlaces",
            HeaderRow("PlacesTitle", "PlacesSummary", true),
            places,
            Visible(BoundText("PlacesOverflowText", "hint", "num"), "HasPlacesOverflow"));

        // Option grid.
        OptionGrid = RowList<DetailGridCell>("OptionGridCells", BuildGridCell);
        OptionGrid.Name = "OptionGrid";
        OptionGrid.ItemsPanel = new FuncTemplate<Panel?>(CreateOptionGridPanel);

        var optionFrame = new Border
        {
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = OptionGrid
        };
        BindResource(optionFrame, Border.BorderBrushProperty, "BorderSubtleBrush");
        BindResource(optionFrame, Border.CornerRadiusProperty, "BrarivanRadiusControl");

        var optionSection = Section(8, "HasOptionGrid",
            HeaderRow("OptionGridTitle", "OptionGridSummary", false),
            optionFrame);

        // Packs.
        var packQuantity = RightAligned(ColumnHeader("PackQuantityHeader", 2));
        var packPrice = RightAligned(ColumnHeader("PackPriceHeader", 3));
        var packBarcode = ColumnHeader("PackBarcodeHeader", 4);
        packBarcode.Margin = new Thickness(8, 0, 0, 0);
        packBarcode.TextWrapping = TextWrapping.Wrap;

        var packHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*,64,64,60"),
            Children =
            {
                ColumnHeader("PackLabelHeader", 0),
                ColumnHeader("PackNameHeader", 1),
                packQuantity,
                packPrice,
                packBarcode
            }
        };

        var packsSection = Section(6, "HasPacks",
            HeaderRow("PacksTitle", "PacksSummary", false),
            packHeaders,
            RowList<DetailPackRow>("Packs", BuildPackRow));

        // Lots.
        var lotHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,1.4*,70"),
            Children =
            {
                ColumnHeader("LotNumberHeader", 0),
                ColumnHeader("LotExpiryHeader", 1),
                ColumnHeader("LotPlaceHeader", 2),
                RightAligned(ColumnHeader("LotQuantityHeader", 3))
            }
        };

        var lotsSection = Section(6, "HasLots",
            HeaderRow("LotsTitle", "LotsSummary", true),
            lotHeaders,
            RowList<DetailLotRow>("Lots", BuildLotRow),
            Visible(BoundText("LotsOverflowText", "hint"), "HasLotsOverflow"));

        // Units.
        var unitsSection = Section(6, "HasUnits",
            HeaderRow("UnitsTitle", "UnitsSummary", true),
            RowList<DetailUnitRow>("Units", BuildUnitRow),
            Visible(BoundText("UnitsOverflowText", "hint"), "HasUnitsOverflow"));

        // Barcodes.
        var barcodesSection = Section(6, "HasBarcodes",
            HeaderRow("BarcodesTitle", "BarcodesSummary", false),
            RowList<DetailBarcodeRow>("Barcodes", BuildBarcodeRow),
            Visible(BoundText("BarcodesOverflowText", "hint"), "HasBarcodesOverflow"));

        // Tax.
        var taxName = BoundText("TaxName");
        taxName.FontWeight = FontWeight.SemiBold;
        taxName.TextWrapping = TextWrapping.Wrap;

        var taxRate = RightAligned(BoundText("TaxRate", "hint", "num"));
        taxRate.Margin = new Thickness(12, 0, 0, 0);
        taxRate.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(taxRate, 1);

        var taxSection = Section(6, "HasTax",
            BoundText("TaxTitle", "section"),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { taxName, taxRate }
            });

        var details = Section(18, "HasProduct",
            header,
            prices,
            money,
            identity,
            placesSection,
            optionSection,
            packsSection,
            lotsSection,
            unitsSection,
            barcodesSection,
            taxSection,
            Visible(BoundText("Footnote", "hint"), "HasFootnote"));

        Content = new StackPanel
        {
            Spacing = 18,
            Children =
            {
                Visible(BoundText("EmptyText", "hint"), "IsEmpty"),
                details
            }
        };

        var nameScope = new NameScope();
        nameScope.Register("OptionGrid", OptionGrid);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles are added to this control's own Styles collection, so they match only inside this
    /// view. Every value that varies with the theme is a dynamic resource.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension("BrarivanFontCaption")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"))
            }
        });

        // The OpenType tnum feature gives every digit the same width, so stacked numbers line up
        // in columns. Forcing left-to-right keeps digit order intact inside right-to-left layouts.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("num"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("+tnum") }),
                new Setter(Visual.FlowDirectionProperty, FlowDirection.LeftToRight)
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("place-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSubtleBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("BrarivanRadiusControl")),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8)),
                new Setter(Layoutable.MinWidthProperty, 104d)
            }
        });

        // Matches only borders that carry both the grid-cell and current classes. Either class
        // alone keeps the default background.
        Styles.Add(new Style(x => x.OfType<Border>().Class("grid-cell").Class("current"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrarivanWarningTintBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("pack-label"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("BrarivanRadiusControl")),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 2, 8, 2))
            }
        });

        // Child() limits this style to TextBlocks that are direct children of a pack-label border,
        // not deeper descendants.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pack-label").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension("BrarivanFontCaption")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanOnBrandBrush"))
            }
        });

        // Each call adds one style. For example, a border with classes pack-label and blue gets
        // the blue pack brush as its background.
        AddPackLabelTone("grey", "BrarivanPackLabelGreyBrush");
        AddPackLabelTone("blue", "BrarivanPackLabelBlueBrush");
        AddPackLabelTone("green", "BrarivanPackLabelGreenBrush");
        AddPackLabelTone("amber", "BrarivanPackLabelAmberBrush");

        Styles.Add(new Style(x => x.OfType<Border>().Class("pack-row").Class("default"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrarivanBrandTintBrush"))
            }
        });
    }

    /// <summary>
    /// Each call captures its own tone and brush key in a new selector, so the four tones do not
    /// overwrite one another.
    /// </summary>
    private void AddPackLabelTone(string tone, string brushKey)
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("pack-label").Class(tone))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension(brushKey))
            }
        });
    }

    /// <summary>
    /// A dynamic resource binding looks the key up again whenever resources change, rather than
    /// reading the value once.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The path is resolved against the DataContext. With no converter the raw value is used, so
    /// paths bound to IsVisible must yield booleans.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null) =>
        target.Bind(property, new Binding(path) { Converter = converter });

    /// <summary>
    /// Returns the same control so it can be wrapped inline, as in Visible(BoundText(...),
    /// "HasUnitPrice").
    /// </summary>
    private static T Visible<T>(T control, string path, IValueConverter? converter = null) where T : Control
    {
        BindPath(control, Visual.IsVisibleProperty, path, converter);
        return control;
    }

    /// <summary>
    /// With no classes given, the result is a plain bound TextBlock.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        BindPath(text, TextBlock.TextProperty, path);
        return text;
    }

    private static TextBlock RightAligned(TextBlock text)
    {
        text.TextAlignment = TextAlignment.Right;
        return text;
    }

    private static TextBlock ColumnHeader(string path, int column)
    {
        var text = BoundText(path, "hint");
        Grid.SetColumn(text, column);
        return text;
    }

    /// <summary>
    /// The title takes the star column. The summary sits in the Auto column at the right, and
    /// numeric adds the num class for aligned figures.
    /// </summary>
    private static Grid HeaderRow(string titlePath, string summaryPath, bool numeric)
    {
        var summary = numeric ? BoundText(summaryPath, "hint", "num") : BoundText(summaryPath, "hint");
        Grid.SetColumn(summary, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { BoundText(titlePath, "section"), summary }
        };
    }

    /// <summary>
    /// Stacks a hint label above a semibold, wrapping value. valueClasses go to the value only, for
    /// example num for CostText.
    /// </summary>
    private static StackPanel Field(string labelPath, string valuePath, params string[] valueClasses)
    {
        var value = BoundText(valuePath, valueClasses);
        value.FontWeight = FontWeight.SemiBold;
        value.TextWrapping = TextWrapping.Wrap;
        return new StackPanel
        {
            Spacing = 2,
            Children = { BoundText(labelPath, "hint"), value }
        };
    }

    /// <summary>
    /// For example, Section(6, "HasPacks", ...) hides the header, columns and rows together
    /// whenever HasPacks is false.
    /// </summary>
    private static StackPanel Section(double spacing, string visiblePath, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return Visible(panel, visiblePath);
    }

    /// <summary>
    /// Each item is rendered by calling build on it through a data template typed to TRow. The item
    /// list comes from binding ItemsSource to itemsPath.
    /// </summary>
    private static ItemsControl RowList<TRow>(string itemsPath, Func<TRow, Control> build)
    {
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TRow>((row, _) => build(row))
        };
        BindPath(list, ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }
}
