/*
 * Hosts an editor for a list of tokens: styled properties carry the entry box state, the items,
 * the captions and four commands, and four bubbling routed events report add, remove and move
 * requests to any ancestor. An add comes in two ways. A click handled by OnAdd only raises
 * AddRequested. An Enter key in the entry box is handled by OnKeyDown, which first runs AddCommand
 * when it can execute and then raises the same event. Remove and move events carry a
 * TokenListEditorEventArgs, whose string Value tells the listener which token is meant.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Metadata;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>A token list editor; tokens with per-row remove and reordering, and add beside an
/// entry box, which Enter also adds from.</summary>
[TemplatePart(EntryPart, typeof(AffixBox))]
public sealed partial class TokenListEditor : TemplatedControl
{
    /// <summary>Add box state.</summary>
    public static readonly StyledProperty<InputField> EntryProperty =
        AvaloniaProperty.Register<TokenListEditor, InputField>(nameof(Entry), new InputField());
    /// <summary>Capitalise.</summary>
    public static readonly StyledProperty<bool?> CapitaliseProperty =
        AvaloniaProperty.Register<TokenListEditor, bool?>(nameof(Capitalise));
    /// <summary>Items.</summary>
    public static readonly StyledProperty<IReadOnlyList<TokenItem>> ItemsProperty =
        AvaloniaProperty.Register<TokenListEditor, IReadOnlyList<TokenItem>>(nameof(Items), Array.Empty<TokenItem>());
    /// <summary>Add text.</summary>
    public static readonly StyledProperty<string?> AddTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(AddText));
    /// <summary>None text.</summary>
    public static readonly StyledProperty<string?> NoneTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(NoneText));
    /// <summary>Limit text.</summary>
    public static readonly StyledProperty<string?> LimitTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(LimitText));
    /// <summary>Entry name.</summary>
    public static readonly StyledProperty<string?> EntryNameProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(EntryName));
    /// <summary>Affix.</summary>
    public static readonly StyledProperty<string?> AffixProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(Affix));
    /// <summary>Affix before.</summary>
    public static readonly StyledProperty<bool> AffixBeforeProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(AffixBefore));
    /// <summary>Can add.</summary>
    public static readonly StyledProperty<bool> CanAddProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(CanAdd));
    /// <summary>Has none.</summary>
    public static readonly StyledProperty<bool> HasNoneProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(HasNone));
    /// <summary>Add command.</summary>
    public static readonly StyledProperty<ICommand?> AddCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(AddCommand));
    /// <summary>Remove command.</summary>
    public static readonly StyledProperty<ICommand?> RemoveCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(RemoveCommand));
    /// <summary>Move up command.</summary>
    public static readonly StyledProperty<ICommand?> MoveUpCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(MoveUpCommand));
    /// <summary>Move down command.</summary>
    public static readonly StyledProperty<ICommand?> MoveDownCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(MoveDownCommand));

    /// <summary>Add requested.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> AddRequestedEvent =
        RoutedEvent.Register<TokenListEditor, RoutedEventArgs>(nameof(AddRequested), RoutingStrategies.Bubble);
    /// <summary>Remove requested.</summary>
    public static readonly RoutedEvent<TokenListEditorEventArgs> RemoveRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(RemoveRequested), RoutingStrategies.Bubble);
    /// <summary>Move up requested.</summary>
    public static readonly RoutedEvent<TokenListEditorEventArgs> MoveUpRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(MoveUpRequested), RoutingStrategies.Bubble);
    /// <summary>Move down requested.</summary>
    public static readonly RoutedEvent<TokenListEditorEventArgs> MoveDownRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(MoveDownRequested), RoutingStrategies.Bubble);

    /// <summary>Add requested.</summary>
    public event EventHandler<RoutedEventArgs> AddRequested { add => AddHandler(AddRequestedEvent, value); remove => RemoveHandler(AddRequestedEvent, value); }
    /// <summary>Remove requested.</summary>
    public event EventHandler<TokenListEditorEventArgs> RemoveRequested { add => AddHandler(RemoveRequestedEvent, value); remove => RemoveHandler(RemoveRequestedEvent, value); }
    /// <summary>Move up requested.</summary>
    public event EventHandler<TokenListEditorEventArgs> MoveUpRequested { add => AddHandler(MoveUpRequestedEvent, value); remove => RemoveHandler(MoveUpRequestedEvent, value); }
    /// <summary>Move down requested.</summary>
    public event EventHandler<TokenListEditorEventArgs> MoveDownRequested { add => AddHandler(MoveDownRequestedEvent, value); remove => RemoveHandler(MoveDownRequestedEvent, value); }

    /// <summary>
    /// Name of the template part that holds the AffixBox entry; it must match the TemplatePart
    /// attribute on the class.
    /// </summary>
    private const string EntryPart = "PART_Entry";
    private const string AddPart = "PART_Add";
    private const string RemoveTag = "remove";
    private const string MoveUpTag = "up";
    private const string MoveDownTag = "down";

    /// <summary>Capitalise.</summary>
    public bool? Capitalise { get => GetValue(CapitaliseProperty); set => SetValue(CapitaliseProperty, value); }

    /// <summary>Add box state.</summary>
    public InputField Entry { get => GetValue(EntryProperty); set => SetValue(EntryProperty, value); }

    /// <summary>Items.</summary>
    public IReadOnlyList<TokenItem> Items { get => GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    /// <summary>Add text.</summary>
    public string? AddText { get => GetValue(AddTextProperty); set => SetValue(AddTextProperty, value); }

    /// <summary>None text.</summary>
    public string? NoneText { get => GetValue(NoneTextProperty); set => SetValue(NoneTextProperty, value); }

    /// <summary>Limit text.</summary>
    public string? LimitText { get => GetValue(LimitTextProperty); set => SetValue(LimitTextProperty, value); }

    /// <summary>Entry name.</summary>
    public string? EntryName { get => GetValue(EntryNameProperty); set => SetValue(EntryNameProperty, value); }

    /// <summary>Affix.</summary>
    public string? Affix { get => GetValue(AffixProperty); set => SetValue(AffixProperty, value); }

    /// <summary>Affix before.</summary>
    public bool AffixBefore { get => GetValue(AffixBeforeProperty); set => SetValue(AffixBeforeProperty, value); }

    /// <summary>Can add.</summary>
    public bool CanAdd { get => GetValue(CanAddProperty); set => SetValue(CanAddProperty, value); }

    /// <summary>Has none.</summary>
    public bool HasNone { get => GetValue(HasNoneProperty); set => SetValue(HasNoneProperty, value); }

    /// <summary>Add command.</summary>
    public ICommand? AddCommand { get => GetValue(AddCommandProperty); set => SetValue(AddCommandProperty, value); }

    /// <summary>Remove command.</summary>
    public ICommand? RemoveCommand { get => GetValue(RemoveCommandProperty); set => SetValue(RemoveCommandProperty, value); }

    /// <summary>Move up command.</summary>
    public ICommand? MoveUpCommand { get => GetValue(MoveUpCommandProperty); set => SetValue(MoveUpCommandProperty, value); }

    /// <summary>Move down command.</summary>
    public ICommand? MoveDownCommand { get => GetValue(MoveDownCommandProperty); set => SetValue(MoveDownCommandProperty, value); }

    /// <summary>
    /// The entry box from the template. While it is null, OnKeyDown ignores Enter, so no add can
    /// start from the keyboard before a template has supplied the box.
    /// </summary>
    private AffixBox? entry;

    /// <summary>
    /// Reports an add from a click. Unlike the Enter path, it does not run AddCommand; it only
    /// raises AddRequested, so a listener on the event must do the adding.
    /// </summary>
    private void OnAdd(object? sender, RoutedEventArgs e)
    {
        // Marking the triggering event handled stops it from bubbling further once the editor has
        // turned it into its own event.
        e.Handled = true;
        // The editor itself is the source, so listeners see the TokenListEditor rather than the
        // inner control that was clicked.
        this.RaiseEvent(new RoutedEventArgs(AddRequestedEvent, this));
    }

    /// <summary>
    /// Turns Enter in the entry box into an add, so a user can add without reaching for the button.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Every test must pass. The key is Enter, no inner control has already handled it, CanAdd
        // is true, the entry exists, and the key came from the entry or one of its descendants.
        // For example, Enter typed in the text box inside the AffixBox passes, because that box is
        // a visual descendant of the entry. Enter on a row's remove button fails the last test, so
        // it is left alone.
        if (e.Key != Key.Enter || e.Handled || !this.CanAdd || this.entry is null ||
            e.Source is not Visual source || (source != this.entry && !this.entry.IsVisualAncestorOf(source)))
        {
            // Anything else is left unhandled, so other handlers still see the key.
            return;
        }

        // Handled is set before the command runs, so the Enter is marked as consumed even if the
        // command or a listener throws.
        e.Handled = true;
        // The command is asked with a null parameter. A missing command and one that refuses both
        // skip execution without stopping the event below.
        if (this.AddCommand?.CanExecute(null) is true)
        {
            // The null-conditional check above proves that AddCommand is non-null here, so it is
            // called directly.
            this.AddCommand.Execute(null);
        }

        // AddRequested is raised whether or not the command ran. Listeners therefore hear every
        // Enter add, just as they hear every button add from OnAdd.
        this.RaiseEvent(new RoutedEventArgs(AddRequestedEvent, this));
    }
}

/// <summary>Routes token editor events with a string value.</summary>
public sealed class TokenListEditorEventArgs : RoutedEventArgs
{
    /// <summary>Creates event args.</summary>
    public TokenListEditorEventArgs(RoutedEvent? routedEvent, object? source, string? value)
        : base(routedEvent, source)
    {
        // Value is stored as given, and may be null.
        this.Value = value;
    }

    /// <summary>Value.</summary>
    public string? Value { get; }
}
