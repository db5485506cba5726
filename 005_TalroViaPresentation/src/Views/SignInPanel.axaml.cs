using System;
using System.Security;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TalroVia.Presentation.Keyboard;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The sign-in panel: the shop and this terminal, the users to choose from, the selected user and
/// that user's credential field, and the commands that sign in and that switch input method.
/// </summary>
public sealed class SignInPanel : TemplatedControl
{
    public static readonly StyledProperty<string?> ShopNameProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(ShopName));

    public static readonly StyledProperty<string?> LocationProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(Location));

    public static readonly StyledProperty<string?> LockedByProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(LockedBy));

    /// <summary>
    /// Left untyped so any item source can be bound; the template decides how each user is drawn.
    /// </summary>
    public static readonly StyledProperty<object?> UsersProperty =
        AvaloniaProperty.Register<SignInPanel, object?>(nameof(Users));

    public static readonly StyledProperty<object?> AvatarProperty =
        AvaloniaProperty.Register<SignInPanel, object?>(nameof(Avatar));

    public static readonly StyledProperty<string?> UserNameProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(UserName));

    public static readonly StyledProperty<string?> UserRoleProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(UserRole));

    /// <summary>
    /// Typed as object so the template can host whichever credential input the chosen method needs.
    /// </summary>
    public static readonly StyledProperty<object?> CredentialProperty =
        AvaloniaProperty.Register<SignInPanel, object?>(nameof(Credential));

    public static readonly StyledProperty<string?> SignInLabelProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(SignInLabel));

    public static readonly StyledProperty<bool> ShowSignInProperty =
        AvaloniaProperty.Register<SignInPanel, bool>(nameof(ShowSignIn));

    public static readonly StyledProperty<string?> SwitchLabelProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(SwitchLabel));

    public static readonly StyledProperty<object?> HelpProperty =
        AvaloniaProperty.Register<SignInPanel, object?>(nameof(Help));

    /// <summary>
    /// Set from outside; nothing in this class updates it when the credential changes.
    /// </summary>
    public static readonly StyledProperty<bool> HasTypedProperty =
        AvaloniaProperty.Register<SignInPanel, bool>(nameof(HasTyped));

    public static readonly StyledProperty<string?> UpKeyProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(UpKey));

    public static readonly StyledProperty<string?> DownKeyProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(DownKey));

    public static readonly StyledProperty<string?> ChooseWordProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(ChooseWord));

    /// <summary>
    /// Nullable; the template has to cope with no page keys being supplied.
    /// </summary>
    public static readonly StyledProperty<PageKeys?> KeysProperty =
        AvaloniaProperty.Register<SignInPanel, PageKeys?>(nameof(Keys));

    public static readonly StyledProperty<string?> SwitchKeyProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(SwitchKey));

    public static readonly StyledProperty<string?> SignInKeyProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(SignInKey));

    public static readonly StyledProperty<string?> ClearKeyProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(ClearKey));

    public static readonly StyledProperty<string?> ClearWordProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(ClearWord));

    /// <summary>
    /// A bound flag; this class never sets it, so clearing it after a check is the owner's job.
    /// </summary>
    public static readonly StyledProperty<bool> IsCheckingProperty =
        AvaloniaProperty.Register<SignInPanel, bool>(nameof(IsChecking));

    public static readonly StyledProperty<string?> CheckingTextProperty =
        AvaloniaProperty.Register<SignInPanel, string?>(nameof(CheckingText));

    /// <summary>
    /// Bubbling lets a parent view handle sign-in without holding a reference to this panel.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> SignInRequestedEvent =
        RoutedEvent.Register<SignInPanel, RoutedEventArgs>(nameof(SignInRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> SwitchMethodRequestedEvent =
        RoutedEvent.Register<SignInPanel, RoutedEventArgs>(nameof(SwitchMethodRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// The event is a wrapper over the routed event, so handlers added here and those added with
    /// AddHandler on an ancestor see the same raises.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? SignInRequested
    {
        add => AddHandler(SignInRequestedEvent, value);
        remove => RemoveHandler(SignInRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? SwitchMethodRequested
    {
        add => AddHandler(SwitchMethodRequestedEvent, value);
        remove => RemoveHandler(SwitchMethodRequestedEvent, value);
    }

    public string? ShopName
    {
        get => GetValue(ShopNameProperty);
        set => SetValue(ShopNameProperty, value);
    }

    public string? Location
    {
        get => GetValue(LocationProperty);
        set => SetValue(LocationProperty, value);
    }

    public string? LockedBy
    {
        get => GetValue(LockedByProperty);
        set => SetValue(LockedByProperty, value);
    }

    public object? Users
    {
        get => GetValue(UsersProperty);
        set => SetValue(UsersProperty, value);
    }

    public object? Avatar
    {
        get => GetValue(AvatarProperty);
        set => SetValue(AvatarProperty, value);
    }

    public string? UserName
    {
        get => GetValue(UserNameProperty);
        set => SetValue(UserNameProperty, value);
    }

    public string? UserRole
    {
        get => GetValue(UserRoleProperty);
        set => SetValue(UserRoleProperty, value);
    }

    public object? Credential
    {
        get => GetValue(CredentialProperty);
        set => SetValue(CredentialProperty, value);
    }

    public string? SignInLabel
    {
        get => GetValue(SignInLabelProperty);
        set => SetValue(SignInLabelProperty, value);
    }

    public bool ShowSignIn
    {
        get => GetValue(ShowSignInProperty);
        set => SetValue(ShowSignInProperty, value);
    }

    public string? SwitchLabel
    {
        get => GetValue(SwitchLabelProperty);
        set => SetValue(SwitchLabelProperty, value);
    }

    public object? Help
    {
        get => GetValue(HelpProperty);
        set => SetValue(HelpProperty, value);
    }

    public bool HasTyped
    {
        get => GetValue(HasTypedProperty);
        set => SetValue(HasTypedProperty, value);
    }

    public string? UpKey
    {
        get => GetValue(UpKeyProperty);
        set => SetValue(UpKeyProperty, value);
    }

    public string? DownKey
    {
        get => GetValue(DownKeyProperty);
        set => SetValue(DownKeyProperty, value);
    }

    public string? ChooseWord
    {
        get => GetValue(ChooseWordProperty);
        set => SetValue(ChooseWordProperty, value);
    }

    public PageKeys? Keys
    {
        get => GetValue(KeysProperty);
        set => SetValue(KeysProperty, value);
    }

    public string? SwitchKey
    {
        get => GetValue(SwitchKeyProperty);
        set => SetValue(SwitchKeyProperty, value);
    }

    public string? SignInKey
    {
        get => GetValue(SignInKeyProperty);
        set => SetValue(SignInKeyProperty, value);
    }

    public string? ClearKey
    {
        get => GetValue(ClearKeyProperty);
        set => SetValue(ClearKeyProperty, value);
    }

    public string? ClearWord
    {
        get => GetValue(ClearWordProperty);
        set => SetValue(ClearWordProperty, value);
    }

    public bool IsChecking
    {
        get => GetValue(IsCheckingProperty);
        set => SetValue(IsCheckingProperty, value);
    }

    public string? CheckingText
    {
        get => GetValue(CheckingTextProperty);
        set => SetValue(CheckingTextProperty, value);
    }

    /// <summary>
    /// Routes the panel's own SignInRequested up from this control, so handlers on ancestors
    /// receive it with the panel as source rather than the inner button.
    /// </summary>
    private void OnSignIn(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(SignInRequestedEvent, this));

    /// <summary>
    /// Raised the same way as sign-in, bubbling from the panel with the panel as its source.
    /// </summary>
    private void OnSwitch(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(SwitchMethodRequestedEvent, this));
}
