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
        Template = new Avalonia.Controls.Templates.FuncControlTemplate<PasswordBox>(BuildParts);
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

    private ValidatedTextBox? _box;
    private ToggleButton? _reveal;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_box is not null)
        {
            _box.GotFocus -= OnBoxFocusChanged;
            _box.LostFocus -= OnBoxFocusChanged;
            _box.RemoveHandler(KeyDownEvent, OnBoxKey);
            _box.RemoveHandler(KeyUpEvent, OnBoxKey);
        }

        _box = e.NameScope.Find<ValidatedTextBox>(BoxPart);
        _reveal = e.NameScope.Find<ToggleButton>(RevealPart);
        if (_box is not null)
        {
            _box.GotFocus += OnBoxFocusChanged;
            _box.LostFocus += OnBoxFocusChanged;
            // Seen even when the box handled the key, so the advisory follows every press of Caps Lock.
            _box.AddHandler(KeyDownEvent, OnBoxKey, RoutingStrategies.Bubble, handledEventsToo: true);
            _box.AddHandler(KeyUpEvent, OnBoxKey, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        ApplyMask();
        UpdateCapsLock();
    }

    // Masks the typed characters unless the shop asked to see them, and names the reveal button for what it will do.
    private void ApplyMask()
    {
        if (_box is not null)
            _box.PasswordChar = IsRevealed ? default : MaskCharacter;
        PseudoClasses.Set(RevealedPseudoClass, IsRevealed);
        SetAndRaise(RevealNameProperty, ref _revealName, IsRevealed ? HideLabel : ShowLabel);
    }

    // The caps-lock advisory shows only while the box has the keyboard and Caps Lock is on.
    private void UpdateCapsLock()
    {
        bool warn = _box is { IsKeyboardFocusWithin: true } && _capsLock();
        SetAndRaise(CapsLockAdvisoryProperty, ref _capsLockAdvisory, warn ? CapsLockText : null);
    }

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

    // The masked box, the reveal toggle at its end, and the caps-lock advisory under it.
    private static Control BuildParts(PasswordBox owner, INameScope scope)
    {
        var box = new ValidatedTextBox { Name = BoxPart, PasswordChar = MaskCharacter };
        box.Bind(TextBox.TextProperty, new Avalonia.Data.TemplateBinding(TextProperty) { Mode = Avalonia.Data.BindingMode.TwoWay });
        box.Bind(ValidatedTextBox.RuleProperty, new Avalonia.Data.TemplateBinding(RuleProperty));
        box.Bind(ValidatedTextBox.FieldProperty, new Avalonia.Data.TemplateBinding(FieldProperty));
        box.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.TemplateBinding(BoxNameProperty));
        scope.Register(BoxPart, box);

        var reveal = new ToggleButton { Name = RevealPart, Content = new FluentIcons.Avalonia.SymbolIcon { Symbol = FluentIcons.Common.Symbol.Eye } };
        reveal.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.TemplateBinding(IsRevealedProperty) { Mode = Avalonia.Data.BindingMode.TwoWay });
        reveal.Bind(IsVisibleProperty, new Avalonia.Data.TemplateBinding(ShowRevealProperty));
        reveal.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.TemplateBinding(RevealNameProperty));
        scope.Register(RevealPart, reveal);
        DockPanel.SetDock(reveal, Dock.Right);

        var advisory = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        advisory.Classes.Add("caps-lock");
        advisory.Bind(TextBlock.TextProperty, new Avalonia.Data.TemplateBinding(CapsLockAdvisoryProperty));
        advisory.Bind(IsVisibleProperty, new Avalonia.Data.TemplateBinding(CapsLockAdvisoryProperty) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });

        return new StackPanel { Spacing = 4, Children = { new DockPanel { Children = { reveal, box } }, advisory } };
    }
}
