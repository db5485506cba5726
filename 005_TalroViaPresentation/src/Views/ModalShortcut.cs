namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Input;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Sales;
using System.Windows.Input;

/// <summary>
/// One key inside a modal, either fixed to a literal chord or sent through the shared keyboard map.
/// </summary>
public sealed class ModalShortcut : AvaloniaObject
{
    public static readonly StyledProperty<Key> KeyProperty =
        AvaloniaProperty.Register<ModalShortcut, Key>(nameof(Key));

    public static readonly StyledProperty<KeyModifiers> ModifiersProperty =
        AvaloniaProperty.Register<ModalShortcut, KeyModifiers>(nameof(Modifiers));

    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<ModalShortcut, ICommand?>(nameof(Command));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<ModalShortcut, object?>(nameof(CommandParameter));

    /// <summary>
    /// Carried to the shell as the named action when the shortcut fires, alongside or instead of
    /// Command.
    /// </summary>
    public static readonly StyledProperty<string?> ActionProperty =
        AvaloniaProperty.Register<ModalShortcut, string?>(nameof(Action));

    /// <summary>
    /// A command the keyboard preference may rebind, in place of the literal chord.
    /// </summary>
    /// <remarks>
    /// Left unset, the chord above stays in force, so a shell that never constructed a keyboard still
    /// behaves as before. Set, the command resolves against the preference at key time.
    /// </remarks>
    public static readonly StyledProperty<SalesCommand> ShortcutProperty =
        AvaloniaProperty.Register<ModalShortcut, SalesCommand>(nameof(Shortcut));

    public Key Key
    {
        get => GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public KeyModifiers Modifiers
    {
        get => GetValue(ModifiersProperty);
        set => SetValue(ModifiersProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public string? Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }

    /// <summary>
    /// Lookup happens at key time, so a remap applies to shells that are already open without
    /// rebuilding them.
    /// </summary>
    public SalesCommand Shortcut
    {
        get => GetValue(ShortcutProperty);
        set => SetValue(ShortcutProperty, value);
    }

    /// <summary>
    /// The literal chord requires an exact modifier match, so Ctrl+Shift+S does not satisfy a
    /// shortcut declared as Ctrl+S.
    /// </summary>
    public bool Matches(Key key, KeyModifiers modifiers)
    {
        return Key == key && Modifiers == modifiers;
    }

    /// <summary>
    /// Whether the keystroke meets the shortcut, through the preference when one is lent.
    /// </summary>
    /// <remarks>
    /// A lent command never falls through to the literal chord, so without a keyboard the shortcut
    /// declines instead.
    /// </remarks>
    public bool Matches(Key key, KeyModifiers modifiers, ShortcutMap? keyboard)
    {
        // None is the unset default, so only a shortcut explicitly given a command goes through
        // the preference.
        if (Shortcut != SalesCommand.None)
        {
            // With no keyboard map this returns false instead of trying Key and Modifiers, so a
            // remappable shortcut is never fired by its literal chord.
            return keyboard is not null && keyboard.Matches(Shortcut, SalesKeyMap.Chord(key, modifiers));
        }

        // Reached only when Shortcut is None; the Key and Modifiers properties decide alone.
        return Matches(key, modifiers);
    }
}
