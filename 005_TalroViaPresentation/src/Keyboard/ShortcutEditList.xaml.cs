/*
 * Builds the inline editor shown under each shortcut row entirely in code: a capture status strip
 * and a clash-resolution card, stacked vertically. Every text, visibility flag and list is a path
 * binding with no explicit source, so each control reads from the DataContext it inherits from the
 * row. Brushes, sizes and heights come from resource observables, so they update if the resource
 * changes. The two buttons' click handlers are wired to the row editor's own cancel and apply
 * methods.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// Lista de atajos en modo edición: cada fila abre su editor inline, con el estado
/// de la captura y, si choca con otro atajo, una tarjeta para resolver el conflicto.
/// </summary>
public sealed partial class ShortcutEditList : UserControl
{
    private const Symbol AlertSymbol = (Symbol)314;
    private const Symbol ReadySymbol = (Symbol)162;

    public ShortcutEditList()
    {
        // Loads the markup half of this partial class; it must run before anything touches the
        // controls it declares.
        InitializeComponent();
    }

    /// <summary>
    /// Both parts are always added; whether each appears is decided only by its own IsVisible
    /// binding, so both can show at once.
    /// </summary>
    private Control BuildRowEditor()
    {
        var root = new StackPanel();
        root.Children.Add(BuildCaptureStatus());
        root.Children.Add(BuildClashCard());
        return root;
    }

    /// <summary>
    /// Whole strip appears only while IsCapturing is true. The star column gives the status the
    /// spare width, and the Auto column keeps the cancel hint at its content width on the right.
    /// </summary>
    private Grid BuildCaptureStatus()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(8, 6, 8, 12),
        };
        grid.Bind(IsVisibleProperty, new Binding("IsCapturing"));

        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(status, 0);
        // The two icons bind to separate flags, so each can be shown on its own or together; with
        // neither flag set, only the status text remains.
        status.Children.Add(CreateIcon(AlertSymbol, "BrarivanIconInline", "BrarivanDangerTextBrush", "HasError"));
        status.Children.Add(CreateIcon(ReadySymbol, "BrarivanIconInline", "BrarivanBrandTextBrush", "IsReady"));
        var statusText = new TextBlock();
        statusText.Classes.Add("edit-say");
        // The "bad" style class is added while HasError is true and removed otherwise, letting
        // styles restyle the message.
        statusText.BindClass("bad", new Binding("HasError"), null);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Children.Add(statusText);
        grid.Children.Add(status);

        var hint = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(hint, 1);
        hint.Bind(IsVisibleProperty, new Binding("ShowCancelHint"));
        // A null foreground key leaves the keycap text with its inherited or styled foreground
        // instead of a resource brush.
        hint.Children.Add(CreateKeycap("CancelKeyText", null));
        var hintText = new TextBlock();
        hintText.Classes.Add("edit-note");
        hintText.Bind(TextBlock.TextProperty, new Binding("CancelText"));
        hint.Children.Add(hintText);
        grid.Children.Add(hint);

        return grid;
    }

    /// <summary>
    /// Card appears only while HasClash is true; its options list, note and buttons all bind to the
    /// same row object.
    /// </summary>
    private Border BuildClashCard()
    {
        var card = new Border();
        card.Classes.Add("clash-card");
        card.Bind(IsVisibleProperty, new Binding("HasClash"));

        var body = new StackPanel { Spacing = 10 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(CreateIcon(AlertSymbol, "BrarivanIconControl", "BrarivanWarningTextBrush", null));
        var title = new TextBlock { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("edit-text");
        title.Bind(TextBlock.TextProperty, new Binding("ClashText"));
        // Title foreground follows the resource rather than a fixed brush, so it tracks resource
        // changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("BrarivanText1Brush"));
        header.Children.Add(title);
        body.Children.Add(header);

        // Focusable is false, so the list container itself is skipped by keyboard focus.
        var options = new ItemsControl
        {
            Focusable = false,
            ItemsPanel = CreateClashOptionsPanel(),
            ItemTemplate = CreateClashOptionTemplate(),
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("ClashOptions"));
        body.Children.Add(options);

        // The note takes the remaining width and may wrap; cancel sits in column 1 and apply in
        // column 2 at their natural widths.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(note, 0);
        note.Classes.Add("edit-note");
        note.Bind(TextBlock.TextProperty, new Binding("ClashHint"));
        actions.Children.Add(note);
        actions.Children.Add(CreateActionButton("secondary", 1, "CancelText", "CancelKeyText", OnCancelClash));
        actions.Children.Add(CreateActionButton("primary", 2, "ApplyText", "ApplyKeyText", OnApplyClash));
        body.Children.Add(actions);

        card.Child = body;
        return card;
    }

    /// <summary>
    /// Font size and foreground come from resource keys; a null visiblePath leaves the icon always
    /// visible within its parent.
    /// </summary>
    private static SymbolIcon CreateIcon(Symbol symbol, string sizeKey, string brushKey, string? visiblePath)
    {
        var icon = new SymbolIcon { Symbol = symbol, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable(sizeKey));
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(brushKey));
        if (visiblePath != null)
        {
            icon.Bind(IsVisibleProperty, new Binding(visiblePath));
        }
        return icon;
    }

    /// <summary>
    /// Produces a Border with the "keycap" class around bound key text, as used for both the cancel
    /// hint and the button shortcuts.
    /// </summary>
    private static Border CreateKeycap(string textPath, string? foregroundKey)
    {
        var text = new TextBlock { FontWeight = FontWeight.SemiBold };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        if (foregroundKey != null)
        {
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(foregroundKey));
        }
        var keycap = new Border { Child = text };
        keycap.Classes.Add("keycap");
        return keycap;
    }

    /// <summary>
    /// Label and keycap sit side by side inside the button; the column index places it in the
    /// caller's grid.
    /// </summary>
    private static Button CreateActionButton(
        string styleClass,
        int column,
        string textPath,
        string keyPath,
        EventHandler<RoutedEventArgs> onClick)
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding(textPath));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(label);
        content.Children.Add(CreateKeycap(keyPath, "BrarivanText3Brush"));

        var button = new Button { Content = content };
        Grid.SetColumn(button, column);
        button.Classes.Add(styleClass);
        button.Click += onClick;
        // Minimum height comes from a shared resource, so both buttons keep the same height.
        button.Bind(MinHeightProperty, button.GetResourceObservable("BrarivanControlHeight"));
        return button;
    }
}
