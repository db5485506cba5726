/*
 * Shows an entry field for scanned or typed codes, with its template built in code rather than
 * from a style. The template is a dock panel: a search icon or mode glyph on the left, a
 * mode-switch button on the right, and a validating text box filling the rest. Most styled
 * properties reach those parts through template bindings, and Text flows both ways.
 * OnApplyTemplate looks up the box and switch by the names Build registered them under, then turns
 * each switch click into a bubbling SwitchModeRequested event. FocusInput and SelectAll apply the
 * template on demand, and ShowSearchIcon is derived from ModeGlyph, with its change raised from
 * OnPropertyChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using TalroVia.Application.Input;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    /// <summary>
    /// Entry field for scanned or typed codes: a search icon on the left when no mode glyph
    /// is set, and an optional switch that asks the host to change the input mode.
    /// </summary>
    public sealed class ScanField : TemplatedControl
    {
        /// <summary>
        /// Build registers the parts under these names and OnApplyTemplate finds them by the same
        /// names, so changing one side alone leaves box or switchMode null.
        /// </summary>
        private const string BoxPart = "PART_Box";
        private const string SwitchPart = "PART_SwitchMode";

        /// <summary>
        /// Defaults to two-way so a binding on Text writes scanned or typed text back without
        /// stating a mode; the inner box's two-way template binding carries the edits up to here.
        /// </summary>
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(Text), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// The default rule object is evaluated once at registration, so every field that sets no
        /// Rule shares that same instance.
        /// </summary>
        public static readonly StyledProperty<IInputRule> RuleProperty =
            AvaloniaProperty.Register<ScanField, IInputRule>(nameof(Rule), InputRules.For(InputKind.FreeText));

        public static readonly StyledProperty<InputKind> KindProperty =
            AvaloniaProperty.Register<ScanField, InputKind>(nameof(Kind));

        public static readonly StyledProperty<InputField> FieldProperty =
            AvaloniaProperty.Register<ScanField, InputField>(nameof(Field));

        public static readonly StyledProperty<string> PlaceholderTextProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(PlaceholderText), string.Empty);

        public static readonly StyledProperty<string> BoxNameProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(BoxName), string.Empty);

        public static readonly StyledProperty<object?> ModeGlyphProperty =
            AvaloniaProperty.Register<ScanField, object?>(nameof(ModeGlyph));

        public static readonly StyledProperty<string> ModeNameProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(ModeName), string.Empty);

        public static readonly StyledProperty<bool> ShowModeSwitchProperty =
            AvaloniaProperty.Register<ScanField, bool>(nameof(ShowModeSwitch));

        public static readonly StyledProperty<string> SwitchModeLabelProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(SwitchModeLabel), string.Empty);

        public static readonly StyledProperty<string> SwitchModeKeyProperty =
            AvaloniaProperty.Register<ScanField, string>(nameof(SwitchModeKey), string.Empty);

        /// <summary>
        /// Bubbling lets an ancestor, such as the hosting page, handle the request without holding
        /// a reference to this field.
        /// </summary>
        public static readonly RoutedEvent<RoutedEventArgs> SwitchModeRequestedEvent =
            RoutedEvent.Register<ScanField, RoutedEventArgs>(nameof(SwitchModeRequested), RoutingStrategies.Bubble);

        /// <summary>True when no mode glyph is set, so the plain search icon shows.</summary>
        public static readonly DirectProperty<ScanField, bool> ShowSearchIconProperty =
            AvaloniaProperty.RegisterDirect<ScanField, bool>(nameof(ShowSearchIcon), o => o.ShowSearchIcon);

        public ScanField()
        {
            // Set as a local value in the constructor, so the control renders its parts even when
            // no style supplies a template.
            Template = new Avalonia.Controls.Templates.FuncControlTemplate<ScanField>(Build);
        }

        public event EventHandler<RoutedEventArgs>? SwitchModeRequested
        {
            add => AddHandler(SwitchModeRequestedEvent, value);
            remove => RemoveHandler(SwitchModeRequestedEvent, value);
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IInputRule Rule
        {
            get => GetValue(RuleProperty);
            set => SetValue(RuleProperty, value);
        }

        public InputKind Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        public InputField Field
        {
            get => GetValue(FieldProperty);
            set => SetValue(FieldProperty, value);
        }

        public string PlaceholderText
        {
            get => GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public string BoxName
        {
            get => GetValue(BoxNameProperty);
            set => SetValue(BoxNameProperty, value);
        }

        public object? ModeGlyph
        {
            get => GetValue(ModeGlyphProperty);
            set => SetValue(ModeGlyphProperty, value);
        }

        public string ModeName
        {
            get => GetValue(ModeNameProperty);
            set => SetValue(ModeNameProperty, value);
        }

        public bool ShowModeSwitch
        {
            get => GetValue(ShowModeSwitchProperty);
            set => SetValue(ShowModeSwitchProperty, value);
        }

        public string SwitchModeLabel
        {
            get => GetValue(SwitchModeLabelProperty);
            set => SetValue(SwitchModeLabelProperty, value);
        }

        public string SwitchModeKey
        {
            get => GetValue(SwitchModeKeyProperty);
            set => SetValue(SwitchModeKeyProperty, value);
        }

        /// <summary>
        /// Has no backing field, so the notification for ShowSearchIconProperty has to come from
        /// OnPropertyChanged.
        /// </summary>
        public bool ShowSearchIcon => ModeGlyph is null;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ModeGlyphProperty)
            {
                // The old value is derived from the old glyph. For example, a glyph going from
                // null to an icon raises true → false. Without this call, the icon's visibility
                // binding would never update.
                RaisePropertyChanged(ShowSearchIconProperty, change.OldValue is null, ShowSearchIcon);
            }
        }

        /// <summary>
        /// Assigned only in OnApplyTemplate; null until the template is applied, or when the
        /// template has no part of that name and type.
        /// </summary>
        private TextBox? box;
        private Button? switchMode;

        /// <summary>Moves focus to the box inside the field, applying the template first when it has not been yet.</summary>
        public void FocusInput()
        {
            // Before the control has been templated, box is null, so the template is applied on
            // the spot. If the template still yields no box, the call does nothing.
            if (box is null)
            {
                ApplyTemplate();
            }

            box?.Focus();
        }

        /// <summary>Selects everything in the box, so the next scan or keystroke replaces it.</summary>
        public void SelectAll()
        {
            // Same on-demand template application as FocusInput, so a select request made before
            // first layout still reaches the box.
            if (box is null)
            {
                ApplyTemplate();
            }

            box?.SelectAll();
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // The old switch loses the handler first, so a re-applied template leaves none on a discarded part.
            if (switchMode is not null)
            {
                switchMode.Click -= OnSwitchModeClicked;
            }

            // Find returns null for a missing part or one of another type, which FocusInput and
            // SelectAll tolerate through their null checks.
            box = e.NameScope.Find<TextBox>(BoxPart);
            switchMode = e.NameScope.Find<Button>(SwitchPart);
            if (switchMode is not null)
            {
                switchMode.Click += OnSwitchModeClicked;
            }
        }

        // The mode glyph (or the search icon) leads, the switch trails, and the inner box fills the rest.
        private static Control Build(ScanField owner, INameScope scope)
        {
            // The icon and glyph share one margin and both dock left. The icon hides through
            // ShowSearchIcon whenever a glyph is set, so only one of them shows at a time.
            var icon = new FluentIcons.Avalonia.SymbolIcon { Symbol = FluentIcons.Common.Symbol.Search, Margin = new Thickness(8, 0, 4, 0) };
            icon.Bind(IsVisibleProperty, new Avalonia.Data.TemplateBinding(ShowSearchIconProperty));
            var glyph = new ContentPresenter { Margin = new Thickness(8, 0, 4, 0) };
            glyph.Bind(ContentPresenter.ContentProperty, new Avalonia.Data.TemplateBinding(ModeGlyphProperty));

            // Not focusable, so clicking the switch leaves keyboard focus where it was, typically
            // in the box, and scanner input keeps reaching it.
            var switchMode = new Button { Name = SwitchPart, Focusable = false };
            switchMode.Bind(ContentControl.ContentProperty, new Avalonia.Data.TemplateBinding(SwitchModeLabelProperty));
            switchMode.Bind(IsVisibleProperty, new Avalonia.Data.TemplateBinding(ShowModeSwitchProperty));
            // The tooltip shows the SwitchModeKey text as given.
            switchMode.Bind(ToolTip.TipProperty, new Avalonia.Data.TemplateBinding(SwitchModeKeyProperty));
            // Registering in the template's name scope is what lets NameScope.Find in
            // OnApplyTemplate locate the part; setting Name alone does not do that.
            scope.Register(SwitchPart, switchMode);

            var box = new ValidatedTextBox { Name = BoxPart };
            // Template bindings are one-way by default, so without TwoWay, edits in the box would
            // never reach Text or its bound source.
            box.Bind(TextBox.TextProperty, new Avalonia.Data.TemplateBinding(TextProperty) { Mode = Avalonia.Data.BindingMode.TwoWay });
            box.Bind(TextBox.WatermarkProperty, new Avalonia.Data.TemplateBinding(PlaceholderTextProperty));
            box.Bind(ValidatedTextBox.RuleProperty, new Avalonia.Data.TemplateBinding(RuleProperty));
            box.Bind(ValidatedTextBox.KindProperty, new Avalonia.Data.TemplateBinding(KindProperty));
            box.Bind(ValidatedTextBox.FieldProperty, new Avalonia.Data.TemplateBinding(FieldProperty));
            // BoxName becomes the box's automation name, which assistive tools read in place of
            // the visible watermark.
            box.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.TemplateBinding(BoxNameProperty));
            scope.Register(BoxPart, box);

            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(glyph, Dock.Left);
            DockPanel.SetDock(switchMode, Dock.Right);
            // With LastChildFill set, the last child takes the remaining space, so the box must
            // stay last. Icon before glyph keeps the icon leftmost, and the switch docks at the
            // right edge.
            return new DockPanel { LastChildFill = true, Children = { icon, glyph, switchMode, box } };
        }

        private void OnSwitchModeClicked(object? sender, RoutedEventArgs e)
        {
            // Marks the button's Click handled, so ancestors see only SwitchModeRequested, with
            // this field as its source, rather than the inner button's click too.
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(SwitchModeRequestedEvent, this));
        }
    }
}
