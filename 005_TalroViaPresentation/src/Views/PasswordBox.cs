using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A secret entry control: masking, a reveal button and a caps-lock
/// advisory.
/// </summary>
[PseudoClasses(RevealedPseudoClass)]
public sealed partial class PasswordBox : TemplatedControl
{
    /// <summary>The mask glyph used while hidden.</summary>
    public const char MaskCharacter = '•';

    /// <summary>
    /// Two-way by default, so a binding receives what the user types without needing an explicit
    /// mode.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<PasswordBox, string?>(
            nameof(Text),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<IInputRule?> RuleProperty =
        AvaloniaProperty.Register<PasswordBox, IInputRule?>(nameof(Rule));

    public static readonly StyledProperty<InputField?> FieldProperty =
        AvaloniaProperty.Register<PasswordBox, InputField?>(nameof(Field));

    public static readonly StyledProperty<string?> BoxNameProperty =
        AvaloniaProperty.Register<PasswordBox, string?>(nameof(BoxName));

    /// <summary>
    /// The reveal button is offered unless a screen turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> ShowRevealProperty =
        AvaloniaProperty.Register<PasswordBox, bool>(nameof(ShowReveal), true);

    public static readonly StyledProperty<string?> ShowLabelProperty =
        AvaloniaProperty.Register<PasswordBox, string?>(nameof(ShowLabel));

    public static readonly StyledProperty<string?> HideLabelProperty =
        AvaloniaProperty.Register<PasswordBox, string?>(nameof(HideLabel));

    public static readonly StyledProperty<string?> CapsLockTextProperty =
        AvaloniaProperty.Register<PasswordBox, string?>(nameof(CapsLockText));

    public static readonly StyledProperty<bool> IsRevealedProperty =
        AvaloniaProperty.Register<PasswordBox, bool>(nameof(IsRevealed), false);

    /// <summary>
    /// Read-only and derived: it changes only from inside the control and cannot be set by a
    /// binding or style.
    /// </summary>
    public static readonly DirectProperty<PasswordBox, string?> RevealNameProperty =
        AvaloniaProperty.RegisterDirect<PasswordBox, string?>(
            nameof(RevealName), box => box.RevealName);

    public static readonly DirectProperty<PasswordBox, string?> CapsLockAdvisoryProperty =
        AvaloniaProperty.RegisterDirect<PasswordBox, string?>(
            nameof(CapsLockAdvisory), box => box.CapsLockAdvisory);

    private const string BoxPart = "PART_Box";
    private const string RevealPart = "PART_Reveal";
    private const string RevealedPseudoClass = ":revealed";

    private readonly Func<bool> _capsLock;
    private string? _revealName;
    private string? _capsLockAdvisory;

    /// <summary>
    /// The parameterless constructor reads the live keyboard state; the other overload takes any
    /// caps-lock source, such as a fixed value.
    /// </summary>
    public PasswordBox()
        : this(() => Input.CapsLock.IsOn)
    {
    }

    public PasswordBox(Func<bool> capsLock)
    {
        // A null source is rejected here, so every later caps-lock check can call it without a
        // null test.
        ArgumentNullException.ThrowIfNull(capsLock);

        _capsLock = capsLock;
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IInputRule? Rule
    {
        get => GetValue(RuleProperty);
        set => SetValue(RuleProperty, value);
    }

    public InputField? Field
    {
        get => GetValue(FieldProperty);
        set => SetValue(FieldProperty, value);
    }

    public string? BoxName
    {
        get => GetValue(BoxNameProperty);
        set => SetValue(BoxNameProperty, value);
    }

    public bool ShowReveal
    {
        get => GetValue(ShowRevealProperty);
        set => SetValue(ShowRevealProperty, value);
    }

    public string? ShowLabel
    {
        get => GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }

    public string? HideLabel
    {
        get => GetValue(HideLabelProperty);
        set => SetValue(HideLabelProperty, value);
    }

    public string? CapsLockText
    {
        get => GetValue(CapsLockTextProperty);
        set => SetValue(CapsLockTextProperty, value);
    }

    /// <summary>True while the text is shown unmasked.</summary>
    public bool IsRevealed
    {
        get => GetValue(IsRevealedProperty);
        set => SetValue(IsRevealedProperty, value);
    }

    /// <summary>The accessibility name of the reveal button.</summary>
    public string? RevealName => _revealName;

    /// <summary>The caps-lock advisory text.</summary>
    public string? CapsLockAdvisory => _capsLockAdvisory;

    /// <summary>Ends any in-progress peek with the field hidden again.</summary>
    public void Conceal() => SetCurrentValue(IsRevealedProperty, false);

    /// <summary>
    /// Changes to the revealed state or to either button label re-run the mask, so the masking and
    /// the reveal button's name follow the latest values.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsRevealedProperty
            || change.Property == ShowLabelProperty
            || change.Property == HideLabelProperty)
        {
            ApplyMask();
        }
        else if (change.Property == CapsLockTextProperty)
        {
            UpdateCapsLock();
        }
    }

    /// <summary>
    /// Caps lock can be toggled while another window has focus, so the state is read again whenever
    /// the box gains or loses focus.
    /// </summary>
    private void OnBoxFocusChanged(object? sender, RoutedEventArgs e)
    {
        UpdateCapsLock();
    }

    /// <summary>
    /// Re-reads caps lock on each key so that pressing the key itself updates the advisory.
    /// </summary>
    private void OnBoxKey(object? sender, KeyEventArgs e)
    {
        UpdateCapsLock();
    }
}
