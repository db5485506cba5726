/*
 * Builds the whole Bulk Create Options modal in code: theme-bound styles for chips, tokens, cards
 * and row cells, then the controls of the header, the scrolling body and the footer, placed into
 * one three-row grid. Every shown text, list and visibility comes from bindings to the
 * DataContext, so the panel holds no option state of its own. The lists AddAnotherChips, Cards,
 * LeftOutChips and RowPairs become items through templates, and an OptionRowModel reached through
 * a row pair is drawn by the panel-wide data template registered in the constructor. Button
 * clicks, the DataContext change and key presses go to handlers hooked up at the end of the
 * constructor. Named controls are registered in a name scope once the tree is built, so they can
 * be looked up by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;

using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>
/// The Bulk Create Options modal.
///
/// Three regions:
///   1. a header with the product, a summary and the close button;
///   2. a scrolling body — the option types still to add, the generated cards, the
///      values left out, the question asked before a removal, and the preview card;
///   3. a footer with the barcode tick, cancel and confirm.
/// </summary>
[EditionFeature(Feature.VariantManagement)]
public sealed partial class BulkCreateOptionsPanel : UserControl
{
    /// <summary>
    /// Does all the setup in a fixed order: styles and the row data template first, then each named
    /// control with its click handler, then the root grid that places them, then the name scope and
    /// the panel-level events. The named controls are built as locals before the root so the same
    /// instances can be both placed in the tree and registered by name.
    /// </summary>
    public BulkCreateOptionsPanel()
    {
        // Toggle chips for the value pickers.
        Styles.Add(new Style(s => s.OfType<Avalonia.Controls.Primitives.ToggleButton>().Class("value-chip"))
        {
            Setters =
            {
                new Setter(MinHeightProperty, 32d),
                new Setter(PaddingProperty, new Thickness(10, 0)),
                new Setter(MarginProperty, new Thickness(0, 0, 6, 6)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                    new DynamicResourceExtension("BrarivanRadiusControl")),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
                new Setter(Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
            },
        });
        // Base look of a value chip. These rules reach into the control template and set brushes
        // on the ContentPresenter named PART_ContentPresenter, so they take effect only where the
        // template has a presenter by that name. Brushes come through DynamicResourceExtension, so
        // they follow the resource when it changes at run time.
        Styles.Add(new Style(s => s.OfType<Avalonia.Controls.Primitives.ToggleButton>().Class("value-chip").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface1Brush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBorderBrush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanText1Brush")),
            },
        });
        // Hover on an unchecked chip raises the surface to Surface2 and switches the border to the
        // brand brush; foreground is left to the base rule.
        Styles.Add(new Style(s => s.OfType<Avalonia.Controls.Primitives.ToggleButton>().Class("value-chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface2Brush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBrandBrush")),
            },
        });
        // Added after the hover rule, so when both match, the later rule's background wins and a
        // checked chip keeps the brand tint while hovered, with brand border and brand text.
        Styles.Add(new Style(s => s.OfType<Avalonia.Controls.Primitives.ToggleButton>().Class("value-chip").Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTintBrush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBrandBrush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTextBrush")),
            },
        });
        // Both pseudo-classes must be present; a checked chip under the pointer keeps
        // BrarivanBrandTintBrush as its background, so hovering a selected value does not change
        // its fill.
        Styles.Add(new Style(s => s.OfType<Avalonia.Controls.Primitives.ToggleButton>().Class("value-chip").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTintBrush")),
            },
        });
        // Same minimum height 32, padding 10,0 and margin 0,0,6,6 as the value chip, so add chips
        // and value chips line up with the same gaps when they wrap inside a WrapPanel.
        Styles.Add(new Style(s => s.OfType<Button>().Class("add-chip"))
        {
            Setters =
            {
                new Setter(MinHeightProperty, 32d),
                new Setter(PaddingProperty, new Thickness(10, 0)),
                new Setter(MarginProperty, new Thickness(0, 0, 6, 6)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                    new DynamicResourceExtension("BrarivanRadiusControl")),
            },
        });
        // Unlike a value chip, an add chip shows the brand border and brand text on the plain
        // surface, marking it as an action rather than a selectable value.
        Styles.Add(new Style(s => s.OfType<Button>().Class("add-chip").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface1Brush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBrandBrush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTextBrush")),
            },
        });
        // Hover fills the add chip with the brand tint; the border and text keep the brand brushes
        // from the base rule.
        Styles.Add(new Style(s => s.OfType<Button>().Class("add-chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTintBrush")),
            },
        });
        // Added after the hover rule, so a disabled add chip under the pointer still shows
        // Surface2 with the plain border and the Text2 brush instead of the hover tint.
        Styles.Add(new Style(s => s.OfType<Button>().Class("add-chip").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface2Brush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBorderBrush")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanText2Brush")),
            },
        });
        // A small cross button at least 24 by 24 with padding 4 on each side, giving a click
        // target of that size even when its content is smaller.
        Styles.Add(new Style(s => s.OfType<Button>().Class("chip-cross"))
        {
            Setters =
            {
                new Setter(PaddingProperty, new Thickness(4)),
                new Setter(MinWidthProperty, 24d),
                new Setter(MinHeightProperty, 24d),
            },
        });
        // Both brushes have an alpha of zero, so the cross draws no fill or border of its own and
        // only its Text2 foreground shows until hover.
        Styles.Add(new Style(s => s.OfType<Button>().Class("chip-cross").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(0x00, 0xff, 0xff, 0xff))),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(0x00, 0xff, 0xff, 0xff))),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanText2Brush")),
            },
        });
        // On hover the cross gets a Surface2 background so its click area becomes visible.
        Styles.Add(new Style(s => s.OfType<Button>().Class("chip-cross").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface2Brush")),
            },
        });
        // Pill style for a Border with class token: Surface2 fill, 1-pixel border, control corner
        // radius, minimum height 28. The padding is 10 on the left and 2 on the right, and the
        // margin leaves 6 to the right and 2 above and below between neighbouring tokens.
        Styles.Add(new Style(s => s.OfType<Border>().Class("token"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface2Brush")),
                new Setter(Border.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty,
                    new DynamicResourceExtension("BrarivanRadiusControl")),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 0, 2, 0)),
                new Setter(Avalonia.Layout.Layoutable.MarginProperty, new Thickness(0, 2, 6, 2)),
                new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 28.0),
            },
        });
        // Card frame used by the cards in CardList and by the preview card in the body; it uses
        // the panel corner radius rather than the control one, with padding 14 across and 10 down.
        Styles.Add(new Style(s => s.OfType<Border>().Class("option-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanSurface1Brush")),
                new Setter(Border.BorderBrushProperty,
                    new DynamicResourceExtension("BrarivanBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty,
                    new DynamicResourceExtension("BrarivanRadiusPanel")),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 10)),
            },
        });
        // Base cell of one preview row: padding 10,4,4,4 and a minimum height of 36, so rows keep
        // one height whether or not they carry a state class.
        Styles.Add(new Style(s => s.OfType<Border>().Class("row-cell"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4, 4, 4)),
                new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 36.0),
            },
        });
        // Matches only when a row cell carries both row-cell and added; its background becomes the
        // brand tint.
        Styles.Add(new Style(s => s.OfType<Border>().Class("row-cell").Class("added"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanBrandTintBrush")),
            },
        });
        // Matches only when a row cell carries both row-cell and removed; its background becomes
        // the danger tint, the counterpart of the added rule.
        Styles.Add(new Style(s => s.OfType<Border>().Class("row-cell").Class("removed"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("BrarivanDangerTintBrush")),
            },
        });
        // Text with class struck is drawn with a strikethrough in the danger text brush, so struck
        // text reads as going away even without colour.
        Styles.Add(new Style(s => s.OfType<TextBlock>().Class("struck"))
        {
            Setters =
            {
                new Setter(TextBlock.TextDecorationsProperty, Avalonia.Media.TextDecorations.Strikethrough),
                new Setter(TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("BrarivanDangerTextBrush")),
            },
        });

        // One option row of the preview: its values, SKU and what happens to it, with the cross that leaves it out.
        DataTemplates.Add(new FuncDataTemplate<OptionRowModel>((row, _) => BuildOptionRow(row)));

        // Sits in column 1 of the header grid, whose columns are "*,Auto", so the button keeps its
        // natural width and stays at the top while the title column takes the rest. Its label is
        // bound to the Words indexer with key close, and the keycap shows EscKey.
        var closeButton = new Button
        {
            Name = "CloseButton",
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Words[close]"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    new Border { Classes = { "keycap" }, Child = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("EscKey") } },
                },
            },
        };
        // Close and Cancel share OnClose and both show EscKey, so the header button and the
        // footer button behave and read the same.
        closeButton.Click += OnClose;

        // Chips for option types that can still be added. The WrapPanel lets them flow onto more
        // lines, and the list sits in column 1 of a grid next to the add_another words.
        var addAnotherList = new ItemsControl
        {
            Name = "AddAnotherList",
            [Grid.ColumnProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("AddAnotherChips"),
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<OptionAddChip>((_, _) =>
            {
                // A new button is built for every item in AddAnotherChips. Each one binds Text
                // from its own OptionAddChip item.
                var addButton = new Button
                {
                    Classes = { "add-chip" },
                    Content = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Text") },
                };
                // Each generated button gets its own subscription to OnAddAnother; the handler
                // receives that button as sender, and the button's DataContext is its
                // OptionAddChip item.
                addButton.Click += OnAddAnother;
                // The returned button becomes the visual for one chip; a fresh one is made for
                // each item, so no button is shared between chips.
                return addButton;
            }),
        };

        // One card per OptionCardModel in Cards, each made by BuildOptionCard. No ItemsPanel is
        // set, so the cards use the ItemsControl default and stack vertically.
        var cardList = new ItemsControl
        {
            Name = "CardList",
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Cards"),
            ItemTemplate = new FuncDataTemplate<OptionCardModel>((_, _) => BuildOptionCard()),
        };

        // Values left out of the generated set, drawn as chips by BuildLeftOutChip and wrapped by
        // a WrapPanel. The list sits next to LeftOutLabel in a grid that shows only while
        // HasLeftOut is true.
        var leftOutList = new ItemsControl
        {
            Name = "LeftOutList",
            [Grid.ColumnProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("LeftOutChips"),
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<OptionLeftOutChip>((_, _) => BuildLeftOutChip()),
        };

        // The first of the two answers to the removal question; its text is bound to KeepText, and
        // it is placed before the primary button in the question's button row.
        var keepButton = new Button
        {
            Name = "KeepButton",
            Classes = { "secondary" },
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("KeepText"),
            },
        };
        // The keep answer goes to OnKeepTyped, a separate handler from the one for the remove
        // answer.
        keepButton.Click += OnKeepTyped;

        // The second answer, styled primary; its label comes from RemoveAddText.
        var removeAddButton = new Button
        {
            Name = "RemoveAddButton",
            Classes = { "primary" },
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RemoveAddText"),
            },
        };
        // The remove answer is wired to OnLay, which is the only handler attached to this button.
        removeAddButton.Click += OnLay;

        // Nothing that would strand a registered combination is committed until this
        // question is answered.
        var removeQuestion = new Border
        {
            Name = "RemoveQuestion",
            Classes = { "warning-notice" },
            [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("IsAsking"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // Title and body of the question come from QuestionTitle and QuestionBody
                        // and wrap to fit the width. The whole box shows only while IsAsking is
                        // true.
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("QuestionTitle"),
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("QuestionBody"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            keepButton,
                            removeAddButton,
                        },
                    },
                },
            },
        };

        // Preview rows, two per line. MaxHeight 280 and the template's own ScrollViewer make a
        // long list scroll inside the card while the outer body scrolls separately. Horizontal
        // scrolling is disabled so each line is held to the card's width and its two "*" columns
        // split that width evenly. Each ContentControl takes Left or Right of an OptionRowPair;
        // when that value is an OptionRowModel, the panel-wide data template draws it with
        // BuildOptionRow.
        var rowList = new ItemsControl
        {
            Name = "RowList",
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("RowPairs"),
            MaxHeight = 280,
            Template = new FuncControlTemplate<ItemsControl>((_, _) => new ScrollViewer
            {
                Content = new ItemsPresenter(),
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            }),
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<OptionRowPair>((_, _) => new Grid
            {
                ColumnDefinitions = new("*,*"),
                ColumnSpacing = 8,
                Children =
                {
                    new ContentControl { [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Left") },
                    new ContentControl { [Grid.ColumnProperty] = 1, [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Right") },
                },
            }),
        };

        // TwoWay binding, so ticking or clearing the box writes GiveBarcodes back to the
        // DataContext and a change in the model moves the tick. It sits in the footer's "*" column
        // and takes the space left of the two buttons.
        var giveBarcodesTick = new CheckBox
        {
            Name = "GiveBarcodesTick",
            [Grid.ColumnProperty] = 0,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            [!CheckBox.IsCheckedProperty] = new Avalonia.Data.Binding("GiveBarcodes") { Mode = Avalonia.Data.BindingMode.TwoWay },
            [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Words[give_barcodes]"),
        };

        // Footer column 1, just left of confirm; its label is the cancel entry of Words.
        var cancelButton = new Button
        {
            Name = "CancelButton",
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Words[cancel]"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    new Border { Classes = { "keycap" }, Child = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("EscKey") } },
                },
            },
        };
        // Cancel is handled exactly like the header close button.
        cancelButton.Click += OnClose;

        // Confirm can only be clicked while CanConfirm is true. OnConfirm is reached only from this
        // button.
        var confirmButton = new Button
        {
            Name = "ConfirmButton",
            [Grid.ColumnProperty] = 2,
            Classes = { "primary" },
            [!Button.IsEnabledProperty] = new Avalonia.Data.Binding("CanConfirm"),
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ConfirmText"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    new Border { Classes = { "keycap", "on-brand" }, Child = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("EnterKey") } },
                },
            },
        };
        // Confirm is the last control in the footer, in column 2, and its keycap shows EnterKey on
        // the brand style.
        confirmButton.Click += OnConfirm;

        // Rows "Auto,*,Auto" size the header and footer to their content and give the body
        // everything left, so the footer buttons stay in view however long the body grows.
        // Focusable lets the grid itself take keyboard focus, so key presses can reach the panel's
        // KeyDown handler even when no button has focus. The margin of 20 and the row spacing of
        // 12 frame the three regions.
        var root = new Grid
        {
            Name = "Root", Focusable = true, RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Margin = new(20),
            Children =
            {
                new Grid
                {
                    // Header: the title and subtitle on the left in a "*" column, the close button
                    // on the right in an Auto column.
                    [Grid.RowProperty] = 0,
                    ColumnDefinitions = new("*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new StackPanel
                        {
                            // The title trims with an ellipsis and the subtitle wraps, so a long
                            // product name cannot push the close button out of the header.
                            [Grid.ColumnProperty] = 0,
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The heading size is taken from the BrarivanFontHeading
                                    // resource through a dynamic resource, so it follows that
                                    // resource rather than a fixed size.
                                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("BrarivanFontHeading"),
                                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
                                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Subtitle"),
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                },
                            },
                        },
                        closeButton,
                    },
                },
                new ScrollViewer
                {
                    [Grid.RowProperty] = 1,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            new Grid
                            {
                                // The add-option chips and their words show only while
                                // there is another option to add.
                                [!Grid.IsVisibleProperty] = new Avalonia.Data.Binding("HasAddAnother"),
                                ColumnDefinitions = new("Auto,*"),
                                ColumnSpacing = 8,
                                Children =
                                {
                                    new TextBlock { [Grid.ColumnProperty] = 0, Classes = { "hint" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new(0, 7, 0, 0), [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Words[add_another]") },
                                    addAnotherList,
                                },
                            },
                            cardList,
                            new TextBlock
                            {
                                Classes = { "hint" },
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Words[add_value_denied]"),
                                [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("ShowsAddValueDenied"),
                            },
                            new StackPanel
                            {
                                Spacing = 6,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Summary block of the body: the count line from
                                        // WillBeMadeText, then the breakdown, the left-out chips
                                        // and the limit message. Each of the last three has its
                                        // own visibility flag: ShowsBreakdown, HasLeftOut and
                                        // IsOverLimit.
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("WillBeMadeText"),
                                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "hint" },
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("BreakdownText"),
                                        [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("ShowsBreakdown"),
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new("Auto,*"),
                                        ColumnSpacing = 8,
                                        [!Grid.IsVisibleProperty] = new Avalonia.Data.Binding("HasLeftOut"),
                                        Children =
                                        {
                                            new TextBlock { [Grid.ColumnProperty] = 0, Classes = { "hint" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new(0, 6, 0, 0), [!TextBlock.TextProperty] = new Avalonia.Data.Binding("LeftOutLabel") },
                                            leftOutList,
                                        },
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "danger" },
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("LimitText"),
                                        [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("IsOverLimit"),
                                    },
                                },
                            },
                            removeQuestion,
                            new Border
                            {
                                Classes = { "option-card" },
                                Padding = new(0),
                                ClipToBounds = true,
                                [!Border.IsVisibleProperty] = new Avalonia.Data.Binding("HasRows"),
                                Child = new StackPanel
                                {
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // The preview card sets Padding to 0, overriding the
                                            // option-card 14,10, so the row list can run to the
                                            // card's edges; this margin brings back 14 on the left
                                            // and right for the heading texts only. ClipToBounds
                                            // keeps scrolled rows inside the card.
                                            Margin = new(14, 10, 14, 6),
                                            Spacing = 2,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Under the rows heading, EditCountsText shows only
                                                    // while IsEditing is true and SkuFromText only while
                                                    // HasSkuFrom is true, so either line can be hidden
                                                    // without leaving a gap.
                                                    Classes = { "section-heading" },
                                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RowsHeaderText"),
                                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("EditCountsText"),
                                                    [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("IsEditing"),
                                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SkuFromText"),
                                                    [!TextBlock.IsVisibleProperty] = new Avalonia.Data.Binding("HasSkuFrom"),
                                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                },
                                            },
                                        },
                                        rowList,
                                    },
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("FootnoteText"),
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            },
                        },
                    },
                },
                new Grid
                {
                    [Grid.RowProperty] = 2,
                    ColumnDefinitions = new("*,Auto,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        giveBarcodesTick,
                        cancelButton,
                        confirmButton,
                    },
                },
            },
        };
        // The root grid becomes the UserControl's only content; everything the constructor built
        // is reached through it.
        Content = root;

        // Name properties set in the initializers are not enough on their own for lookups by name
        // here, so each named control is registered in a scope built by hand.
        var scope = new NameScope();
        // Each Register call pairs the string with the same local instance that was placed in the
        // tree; the string matches that control's Name property.
        scope.Register("Root", root);
        // A control given a Name in the constructor stays out of this scope unless it also gets a
        // Register call like these.
        scope.Register("CloseButton", closeButton);
        scope.Register("AddAnotherList", addAnotherList);
        scope.Register("CardList", cardList);
        scope.Register("LeftOutList", leftOutList);
        scope.Register("RemoveQuestion", removeQuestion);
        scope.Register("KeepButton", keepButton);
        scope.Register("RemoveAddButton", removeAddButton);
        scope.Register("RowList", rowList);
        scope.Register("GiveBarcodesTick", giveBarcodesTick);
        scope.Register("CancelButton", cancelButton);
        scope.Register("ConfirmButton", confirmButton);
        // Attaches the scope to the panel itself, so name lookups that walk up from any child end
        // at this scope.
        NameScope.SetNameScope(this, scope);
        // Marks the scope as complete once all twelve registrations are in.
        scope.Complete();

        // The handlers follow whichever panel model the DataContext holds.
        DataContextChanged += (_, _) => Watch();
        // Subscribed on the panel, so key events that bubble up from the root or any child reach
        // OnPanelKeyDown.
        KeyDown += OnPanelKeyDown;
    }
}
