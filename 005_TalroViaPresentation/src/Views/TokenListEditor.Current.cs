using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentIcons.Avalonia;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// An ordered, removable, optionally reorderable chip list with an inline
/// add entry - the one shared editing surface for token lists, so their
/// chip markup, empty-state line and add affordance do not drift apart.
/// </summary>
/// <remarks>
/// Add fires when the add button is pressed, or when Enter is pressed in
/// the entry or anything inside it. OnChipButton, the shared remove and
/// move-up/down wiring, executes the matching command with the chip's
/// value and raises the matching routed event.
/// </remarks>
[TemplatePart(EntryPart, typeof(AffixBox))]
public sealed partial class TokenListEditor : TemplatedControl
{
    // The template names an AffixBox entry and a Button add; the names are
    // the contract between the control and its template.
    private const string EntryPart = "PART_Entry";
    private const string AddPart = "PART_Add";

    /// <summary>
    /// Chip buttons in the template carry these Tag strings; OnChipButton routes on them, so
    /// template tags and these constants must stay identical.
    /// </summary>
    private const string RemoveTag = "remove";
    private const string MoveUpTag = "up";
    private const string MoveDownTag = "down";

    public static readonly StyledProperty<InputField?> EntryProperty =
        AvaloniaProperty.Register<TokenListEditor, InputField?>(nameof(Entry));

    /// <summary>
    /// The capitalise directive of the entry, shared with
    /// ValidatedTextBox.CapitaliseProperty.
    /// </summary>
    public static readonly StyledProperty<bool?> CapitaliseProperty =
        ValidatedTextBox.CapitaliseProperty.AddOwner<TokenListEditor>();

    public static readonly StyledProperty<IReadOnlyList<TokenItem>?> ItemsProperty =
        AvaloniaProperty.Register<TokenListEditor, IReadOnlyList<TokenItem>?>(nameof(Items));

    public static readonly StyledProperty<string?> AddTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(AddText));

    public static readonly StyledProperty<string?> NoneTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(NoneText));

    public static readonly StyledProperty<string?> LimitTextProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(LimitText));

    public static readonly StyledProperty<string?> EntryNameProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(EntryName));

    public static readonly StyledProperty<string?> AffixProperty =
        AvaloniaProperty.Register<TokenListEditor, string?>(nameof(Affix));

    public static readonly StyledProperty<bool> AffixBeforeProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(AffixBefore));

    public static readonly StyledProperty<bool> CanAddProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(CanAdd), defaultValue: true);

    public static readonly StyledProperty<bool> HasNoneProperty =
        AvaloniaProperty.Register<TokenListEditor, bool>(nameof(HasNone));

    public static readonly StyledProperty<ICommand?> AddCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(AddCommand));

    public static readonly StyledProperty<ICommand?> RemoveCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(RemoveCommand));

    public static readonly StyledProperty<ICommand?> MoveUpCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(MoveUpCommand));

    public static readonly StyledProperty<ICommand?> MoveDownCommandProperty =
        AvaloniaProperty.Register<TokenListEditor, ICommand?>(nameof(MoveDownCommand));

    /// <summary>
    /// Raised when the add affordance is invoked - the add button, or
    /// Enter in the entry.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> AddRequestedEvent =
        RoutedEvent.Register<TokenListEditor, RoutedEventArgs>(nameof(AddRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<TokenListEditorEventArgs> RemoveRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(RemoveRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<TokenListEditorEventArgs> MoveUpRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(MoveUpRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<TokenListEditorEventArgs> MoveDownRequestedEvent =
        RoutedEvent.Register<TokenListEditor, TokenListEditorEventArgs>(nameof(MoveDownRequested), RoutingStrategies.Bubble);

    private AffixBox? entry;
    private Button? add;

    public TokenListEditor()
    {
        // One class-level Click handler serves every chip button, because chip buttons come from
        // item templates and cannot be wired one by one.
        AddHandler(Button.ClickEvent, OnChipButton);
        // Enter is caught as it bubbles up from the entry, after the entry itself has had the
        // chance to handle it.
        AddHandler(KeyDownEvent, OnKeyDown);
    }

    public event EventHandler<RoutedEventArgs>? AddRequested
    {
        add => AddHandler(AddRequestedEvent, value);
        remove => RemoveHandler(AddRequestedEvent, value);
    }

    public event EventHandler<TokenListEditorEventArgs>? RemoveRequested
    {
        add => AddHandler(RemoveRequestedEvent, value);
        remove => RemoveHandler(RemoveRequestedEvent, value);
    }

    public event EventHandler<TokenListEditorEventArgs>? MoveUpRequested
    {
        add => AddHandler(MoveUpRequestedEvent, value);
        remove => RemoveHandler(MoveUpRequestedEvent, value);
    }

    public event EventHandler<TokenListEditorEventArgs>? MoveDownRequested
    {
        add => AddHandler(MoveDownRequestedEvent, value);
        remove => RemoveHandler(MoveDownRequestedEvent, value);
    }

    /// <summary>The capitalise directive of the entry.</summary>
    public bool? Capitalise
    {
        get => GetValue(CapitaliseProperty);
        set => SetValue(CapitaliseProperty, value);
    }

    /// <summary>The bindable entry model.</summary>
    public InputField? Entry
    {
        get => GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    /// <summary>The chips to render - an owner's displayable projection of its tokens.</summary>
    public IReadOnlyList<TokenItem>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    /// <summary>The add button's label.</summary>
    public string? AddText
    {
        get => GetValue(AddTextProperty);
        set => SetValue(AddTextProperty, value);
    }

    /// <summary>The muted line shown when the list is empty.</summary>
    public string? NoneText
    {
        get => GetValue(NoneTextProperty);
        set => SetValue(NoneTextProperty, value);
    }

    /// <summary>The capacity note.</summary>
    public string? LimitText
    {
        get => GetValue(LimitTextProperty);
        set => SetValue(LimitTextProperty, value);
    }

    /// <summary>The inner entry's control name.</summary>
    public string? EntryName
    {
        get => GetValue(EntryNameProperty);
        set => SetValue(EntryNameProperty, value);
    }

    /// <summary>The inner entry's affix.</summary>
    public string? Affix
    {
        get => GetValue(AffixProperty);
        set => SetValue(AffixProperty, value);
    }

    public bool AffixBefore
    {
        get => GetValue(AffixBeforeProperty);
        set => SetValue(AffixBeforeProperty, value);
    }

    /// <summary>False turns off adding from the entry.</summary>
    public bool CanAdd
    {
        get => GetValue(CanAddProperty);
        set => SetValue(CanAddProperty, value);
    }

    public bool HasNone
    {
        get => GetValue(HasNoneProperty);
        set => SetValue(HasNoneProperty, value);
    }

    /// <summary>The add command; the control executes it on Enter in the entry and on the add button.</summary>
    public ICommand? AddCommand
    {
        get => GetValue(AddCommandProperty);
        set => SetValue(AddCommandProperty, value);
    }

    public ICommand? RemoveCommand
    {
        get => GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    public ICommand? MoveUpCommand
    {
        get => GetValue(MoveUpCommandProperty);
        set => SetValue(MoveUpCommandProperty, value);
    }

    public ICommand? MoveDownCommand
    {
        get => GetValue(MoveDownCommandProperty);
        set => SetValue(MoveDownCommandProperty, value);
    }

    /// <summary>Moves focus to the entry while it is enabled.</summary>
    public bool FocusEntry()
    {
        // False when no template has been applied, the template has no entry part, or the entry is
        // disabled.
        // The entry is a templated box that takes no focus itself; its inner text box does.
        if (entry is not { IsEffectivelyEnabled: true } box)
            return false;
        box.FocusField();
        return box.IsKeyboardFocusWithin;
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Unhooks the previous template's add button first; otherwise a re-applied template would
        // leave the old button still raising AddRequested.
        if (add != null)
            add.Click -= OnAdd;

        // Either part may be absent from a template: a missing entry disables the Enter path and
        // FocusEntry, and a missing add button just leaves no click path.
        entry = e.NameScope.Find<AffixBox>(EntryPart);
        add = e.NameScope.Find<Button>(AddPart);

        if (add != null)
            add.Click += OnAdd;
    }

    private void OnAdd(object? sender, RoutedEventArgs e)
    {
        // Marking the add click handled stops it from bubbling on to OnChipButton.
        e.Handled = true;
        // The button adds as Enter in the entry does.
        if (AddCommand?.CanExecute(null) == true)
            AddCommand.Execute(null);
        RaiseEvent(new RoutedEventArgs(AddRequestedEvent, this));
    }

    // Enter is the second add path, but only when it comes from the entry
    // itself or from something inside it.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // CanAdd gates only this Enter path; OnAdd does not consult it.
        if (e.Key != Key.Enter ||
            e.Handled ||
            !CanAdd ||
            entry == null)
            return;

        // Enter from a focused chip button or anywhere outside the entry is ignored. The entry
        // itself is compared separately from its visual descendants.
        if (e.Source is not Visual source ||
            (source != entry && !entry.IsVisualAncestorOf(source)))
            return;

        // Enter is marked handled before anything runs, so enclosing handlers do not act on the
        // same key press.
        e.Handled = true;

        // AddCommand takes no parameter; OnAdd runs it the same way.
        if (AddCommand?.CanExecute(null) == true)
            AddCommand.Execute(null);

        // AddRequested is raised even when AddCommand is null or refuses, so event listeners still
        // see every accepted Enter.
        RaiseEvent(new RoutedEventArgs(AddRequestedEvent, this));
    }

    private void OnChipButton(object? sender, RoutedEventArgs e)
    {
        // A chip button needs both a string Tag and a TokenItem DataContext; any other button's
        // click passes through untouched.
        if (e.Source is not Button { Tag: string tag } button ||
            button.DataContext is not TokenItem item)
            return;

        var (command, routed) = tag switch
        {
            RemoveTag => (RemoveCommand, RemoveRequestedEvent),
            MoveUpTag => (MoveUpCommand, MoveUpRequestedEvent),
            MoveDownTag => (MoveDownCommand, MoveDownRequestedEvent),
            _ => default,
        };

        // An unrecognised tag yields the default (null, null) pair; the click stays unhandled and
        // keeps bubbling.
        if (routed is null)
            return;

        e.Handled = true;

        // Command and event both receive the chip's Value, not its position, so handlers cannot
        // tell apart two chips with equal values.
        if (command?.CanExecute(item.Value) == true)
            command.Execute(item.Value);

        // The routed event is raised whether or not the command existed or ran.
        RaiseEvent(new TokenListEditorEventArgs(routed, this, item.Value));
    }
}
