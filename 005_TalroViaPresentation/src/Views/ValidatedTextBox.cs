/*
 * A TextBox that screens typed and pasted text through an input rule, regroups digits as the text
 * changes, tidies and validates it on focus loss or a bare Enter, and keeps its text in step both
 * ways with a bound InputField. The rule in force is the field's rule, then Rule, then one built
 * from Kind and the inherited shop profile. Keystrokes run through OnTextInput and OnKeyDown,
 * while outside text changes queue a deferred Regroup on the dispatcher. The _typing, _regrouping
 * and _syncing flags stop each path from re-entering the others.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Input;
using TalroVia.Core.Formatting;
using TalroVia.Application.Input;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    public partial class ValidatedTextBox : TextBox
    {
        static ValidatedTextBox()
        {
            // Registered once for the whole type on every TopLevel, with tunnel routing, so the
            // window sees Enter before the focused box or any default button does.
            InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnWindowKeyDown, RoutingStrategies.Tunnel);
        }

        public ValidatedTextBox()
        {
            _textAtFocus = string.Empty;
            // Listening for both direct and bubbled paste lets this box take over a paste aimed at
            // itself.
            AddHandler(PastingFromClipboardEvent, OnPastingFromClipboard, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private static void OnWindowKeyDown(TopLevel window, KeyEventArgs e)
        {
            // Only a bare Enter that nothing else has handled is considered.
            if (e.Handled || e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
            // Enter is marked handled only when a commit really happened; otherwise it keeps
            // routing as usual.
            if (window.FocusManager?.GetFocusedElement() is ValidatedTextBox box && box.CommitExpression())
                e.Handled = true;
        }

        internal bool CommitExpression()
        {
            // Returns false, leaving Enter alone, for read-only boxes and rules that do not
            // evaluate expressions.
            if (IsReadOnly || EffectiveRule is not { EvaluatesExpressions: true } r) return false;
            if (!r.HoldsExpression(Text ?? string.Empty)) return false;
            // Tidy normalises the text through the rule before the field commits it, and
            // ApplyFieldState then shows the field's own verdict.
            Tidy();
            if (Field is { } field)
            {
                field.Commit();
                ApplyFieldState(field);
            }
            return true;
        }

        public static readonly StyledProperty<IInputRule?> RuleProperty =
            AvaloniaProperty.Register<ValidatedTextBox, IInputRule?>(nameof(Rule));

        public static readonly StyledProperty<InputKind> KindProperty =
            AvaloniaProperty.Register<ValidatedTextBox, InputKind>(nameof(Kind));

        /// <summary>
        /// Read-only from outside; only Tidy assigns it, and SetAndRaise notifies bindings.
        /// </summary>
        public static readonly DirectProperty<ValidatedTextBox, InputVerdict> VerdictProperty =
            AvaloniaProperty.RegisterDirect<ValidatedTextBox, InputVerdict>(nameof(Verdict), box => box.Verdict);

        public static readonly StyledProperty<InputField?> FieldProperty =
            AvaloniaProperty.Register<ValidatedTextBox, InputField?>(nameof(Field));

        /// <summary>
        /// Null means the box follows the effective rule's CapitalisesWords setting.
        /// </summary>
        public static readonly StyledProperty<bool?> CapitaliseProperty =
            AvaloniaProperty.Register<ValidatedTextBox, bool?>(nameof(Capitalise));

        /// <summary>
        /// The shop's number and date conventions, which the kind rules (money, quantity, percent) are built from;
        /// inherited, so the shell sets it once on its window.
        /// </summary>
        public static readonly AttachedProperty<FormatProfile?> ShopProfileProperty =
            AvaloniaProperty.RegisterAttached<ValidatedTextBox, Control, FormatProfile?>("ShopProfile", inherits: true);

        public static FormatProfile? GetShopProfile(Control control) => control.GetValue(ShopProfileProperty);

        public static void SetShopProfile(Control control, FormatProfile? value) => control.SetValue(ShopProfileProperty, value);

        private InputVerdict _verdict;
        /// <summary>
        /// Text as it stood when focus arrived or after the last tidy; Tidy normalises only when
        /// the current text differs from it.
        /// </summary>
        private string _textAtFocus;
        private IInputRule? _kindRule;
        private FormatProfile? _kindRuleProfile;
        private InputField? _subscribed;
        /// <summary>
        /// Counts deferred regroups that changed the text; at three, _autoSuspended stops further
        /// automatic regroups.
        /// </summary>
        private int _autoRegroups;
        private bool _autoSuspended;
        /// <summary>
        /// Set while the base class applies a keystroke, so OnPropertyChanged does not also queue a
        /// regroup.
        /// </summary>
        private bool _typing;
        /// <summary>
        /// Set while text is copied between box and field, so the copy is not echoed back.
        /// </summary>
        private bool _syncing;
        private bool _regrouping;
        private bool _regroupQueued;

        /// <summary>
        /// Falls back to the default profile when no ancestor has set one.
        /// </summary>
        private FormatProfile ShopProfile => GetValue(ShopProfileProperty) ?? FormatProfile.Default;

        public IInputRule? Rule
        {
            get => GetValue(RuleProperty);
            set => SetValue(RuleProperty, value);
        }
        public InputKind Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
        public InputVerdict Verdict
        {
            get => _verdict;
            private set => SetAndRaise(VerdictProperty, ref _verdict, value);
        }
        public InputField? Field
        {
            get => GetValue(FieldProperty);
            set => SetValue(FieldProperty, value);
        }
        public bool? Capitalise
        {
            get => GetValue(CapitaliseProperty);
            set => SetValue(CapitaliseProperty, value);
        }
        public bool CapitalisesWords => Capitalise ?? EffectiveRule?.CapitalisesWords ?? false;
        /// <summary>
        /// Precedence is the field's rule, then the explicit Rule, then a rule derived from Kind.
        /// </summary>
        public IInputRule? EffectiveRule => Field?.Rule ?? Rule ?? KindRule();

        /// <summary>
        /// Parameterless kinds come straight from InputRules. The others are cached and rebuilt
        /// only when the profile instance or the Kind changes.
        /// </summary>
        private IInputRule? KindRule()
        {
            if (Kind is InputKind.None) return null;
            if (InputRules.IsParameterless(Kind)) return InputRules.For(Kind);
            var profile = ShopProfile;
            // The profile is compared by reference, so a new but equal profile instance still
            // causes a rebuild.
            if (_kindRule is not null && ReferenceEquals(_kindRuleProfile, profile) && _kindRule.Kind == Kind)
                return _kindRule;
            _kindRule = Kind switch
            {
                InputKind.Money => InputRules.Money(profile),
                InputKind.Quantity => NumericRule.Quantity(profile, Unit.CreateBase("any", 3)),
                InputKind.Percent => InputRules.Percent(profile),
                InputKind.WholeNumber => InputRules.WholeNumber(profile),
                _ => null,
            };
            _kindRuleProfile = profile;
            return _kindRule;
        }

        protected override Type StyleKeyOverride => typeof(TextBox);

        protected override void OnTextInput(TextInputEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            var typed = e.Text;
            // Capitalisation is applied first, so the gate below judges the text that would
            // actually be inserted.
            if (typed is { Length: > 0 } && CapitalisesWords)
                e.Text = Views.Capitalise.Typed(this, typed);
            typed = e.Text;

            // The gate judges the whole resulting text, with the selection replaced by the typed
            // text. Rejected input is swallowed.
            if (typed is { Length: > 0 } && EffectiveRule is { } gate && !gate.Accepts(Proposed(typed)))
            {
                e.Handled = true;
                return;
            }

            int? carry = null;
            // When live grouping changes the result, the whole text is selected and the input is
            // swapped for the regrouped text. The base insertion then replaces everything at once.
            // Example: with caret 4 and one typed character, Regroup is given caret 5.
            if (typed is { Length: > 0 } && EffectiveRule is { GroupsLive: true } live)
            {
                var original = Text ?? string.Empty;
                var start = Math.Clamp(Math.Min(SelectionStart, SelectionEnd), 0, original.Length);
                var proposed = Proposed(typed);
                var result = live.Regroup(proposed, start + typed.Length);
                if (!string.Equals(result.Text, proposed, StringComparison.Ordinal))
                {
                    SelectionStart = 0;
                    SelectionEnd = original.Length;
                    e.Text = result.Text;
                    carry = result.Caret;
                }
            }

            // Genuine typing lifts any auto-regroup suspension and restarts the count.
            _autoRegroups = 0;
            _autoSuspended = false;
            _typing = true;
            try { base.OnTextInput(e); }
            finally { _typing = false; }

            // Set after the base call, which leaves the caret at the end of the inserted text.
            if (carry is { } caret) CaretIndex = caret;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            // With no selection and no modifiers, the caret is moved past a grouping character
            // next to it. Backspace or Delete then removes the neighbouring digit instead of a
            // separator that regrouping would put back.
            if (EffectiveRule is { GroupsLive: true } live
                && !IsReadOnly && SelectionStart == SelectionEnd
                && e.KeyModifiers == KeyModifiers.None)
            {
                var text = Text ?? string.Empty;
                // The CaretIndex <= text.Length check keeps text[CaretIndex - 1] in range.
                if (e.Key == Key.Back && CaretIndex > 0 && CaretIndex <= text.Length && live.IsGrouping(text[CaretIndex - 1]))
                    CaretIndex--;
                else if (e.Key == Key.Delete && CaretIndex < text.Length && live.IsGrouping(text[CaretIndex]))
                    CaretIndex++;
            }

            var before = Text ?? string.Empty;
            _typing = true;
            try { base.OnKeyDown(e); }
            finally { _typing = false; }

            // Regroups only when the key really changed the text, for example after a deletion.
            if (!string.Equals(before, Text ?? string.Empty, StringComparison.Ordinal))
                Regroup();
        }

        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            _autoRegroups = 0;
            _autoSuspended = false;
            // Regrouping before the snapshot means the grouped text does not count as a user
            // change in Tidy.
            Regroup();
            _textAtFocus = Text ?? string.Empty;
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            // Tidy runs before Commit so the field commits normalised text; ApplyFieldState then
            // replaces Tidy's pseudo-classes with the field's state.
            Tidy();
            if (Field is { } field)
            {
                field.Commit();
                ApplyFieldState(field);
            }

            base.OnLostFocus(e);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == RuleProperty || change.Property == KindProperty)
            {
                ApplyMaxLength();
                if (this.IsAttachedToVisualTree()) FitMoneyDigits();
            }
            else if (change.Property == FieldProperty)
            {
                // A box outside the visual tree holds no handlers on its field; attaching
                // subscribes later.
                Subscribe(this.IsAttachedToVisualTree() ? Field : null);
                if (Field is { } field)
                {
                    SyncFromField(field);
                    ApplyMaxLength();
                    ApplyFieldState(field);
                    if (this.IsAttachedToVisualTree()) FitMoneyDigits();
                }
            }
            else if (change.Property == TextProperty && !_syncing && Field is { } bound)
            {
                _syncing = true;
                try { bound.Text = Text ?? string.Empty; }
                finally { _syncing = false; }
            }

            // Text set from outside, such as a binding or a field sync, is regrouped later; typed
            // and regrouped changes are skipped.
            if (change.Property == TextProperty && !_typing && !_regrouping)
                QueueRegroup();
        }

        private void QueueRegroup()
        {
            // At most one regroup is pending at a time, and only for rules that group live.
            if (_regroupQueued || EffectiveRule is not { GroupsLive: true }) return;
            _regroupQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _regroupQueued = false;
                if (!this.IsAttachedToVisualTree()) return;
                if (_autoSuspended) return;
                // After three automatic regroups that changed the text, further ones stop until
                // the next typed input or focus. This bounds a cycle where something keeps
                // rewriting the text.
                if (Regroup() && ++_autoRegroups >= 3) _autoSuspended = true;
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns true only when regrouping changed the text.
        /// </summary>
        private bool Regroup()
        {
            if (_regrouping || EffectiveRule is not { GroupsLive: true } live) return false;

            var original = Text ?? string.Empty;
            var result = live.Regroup(original, CaretIndex);
            if (string.Equals(result.Text, original, StringComparison.Ordinal)) return false;

            _regrouping = true;
            try
            {
                // SetCurrentValue changes the value without replacing a binding on Text.
                SetCurrentValue(TextProperty, result.Text);
                CaretIndex = result.Caret;

                if (Field is { } field && !string.Equals(field.Text, result.Text, StringComparison.Ordinal))
                {
                    // The caller's _syncing state is kept and restored, because Regroup may run
                    // while a sync is already in progress.
                    var syncing = _syncing;
                    _syncing = true;
                    try { field.Text = result.Text; }
                    finally { _syncing = syncing; }
                }
            }
            finally
            {
                _regrouping = false;
            }

            return true;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Subscribe(Field);
            FitMoneyDigits();
            QueueRegroup();
        }

        private void FitMoneyDigits()
        {
            if (EffectiveRule is { Kind: InputKind.Money })
                ShrinkToFit(this);
        }

        internal static void ShrinkToFit(TextBox box)
        {
            ArgumentNullException.ThrowIfNull(box);
            // A minimum size that is already set is left as it is.
            if (FitInputText.GetMinimumSize(box) > 0d) return;
            // The base value is used so that a font already shrunk by fitting does not feed the
            // calculation.
            var baseFont = box.GetBaseValue(FontSizeProperty);
            double font = baseFont.HasValue ? baseFont.Value : box.FontSize;
            // Example: a font of 30 gives round(16.5) = 16; a font of 20 gives max(12, 11) = 12; a
            // font of 10 stays 10, because the result never exceeds the font.
            FitInputText.SetMinimumSize(box, Math.Min(font, Math.Max(12d, Math.Round(font * 0.55))));
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            Subscribe(null);
            base.OnDetachedFromVisualTree(e);
        }

        protected InputVerdict Tidy()
        {
            var text = Text ?? string.Empty;
            var rule = EffectiveRule;
            // With no rule the text counts as accepted and the pseudo-classes are left untouched.
            if (rule is null) return InputVerdict.Accepted;

            // Normalising happens only when the text changed since focus or the last tidy, so
            // unchanged text keeps its exact form.
            if (!string.Equals(text, _textAtFocus, StringComparison.Ordinal))
            {
                var tidied = rule.Normalise(text);
                if (!string.Equals(tidied, text, StringComparison.Ordinal))
                    ReplaceAll(tidied, rule);
                _textAtFocus = Text ?? string.Empty;
            }

            Verdict = rule.Validate(Text ?? string.Empty);
            PseudoClasses.Set(":invalid", Verdict.Blocks);
            // Advisory means not accepted but not blocking; both classes are recomputed on every
            // tidy.
            PseudoClasses.Set(":advisory", !Verdict.IsAccepted && !Verdict.Blocks);
            return Verdict;
        }

        protected void ReplaceAll(string replacement, IInputRule rule)
        {
            ArgumentNullException.ThrowIfNull(replacement);
            ArgumentNullException.ThrowIfNull(rule);
            // Empty or rule-rejected replacements are written directly, bypassing the typing path
            // and its gate.
            if (replacement.Length == 0 || !rule.Accepts(replacement))
            {
                SetCurrentValue(TextProperty, replacement);
                return;
            }

            // Otherwise the whole text is selected and replaced through a text-input event, so it
            // passes capitalisation and live regrouping like typed text.
            SelectionStart = 0;
            SelectionEnd = (Text ?? string.Empty).Length;
            RaiseEvent(new TextInputEventArgs
            {
                RoutedEvent = InputElement.TextInputEvent,
                Text = replacement,
            });
        }

        private void Subscribe(InputField? field)
        {
            // Subscribing to the same field twice is a no-op; the previous field's handlers are
            // removed first.
            if (ReferenceEquals(_subscribed, field)) return;
            if (_subscribed is { } previous)
            {
                previous.PropertyChanged -= OnFieldPropertyChanged;
                previous.FocusRequested -= OnFieldFocusRequested;
            }

            _subscribed = field;
            if (field is not null)
            {
                field.PropertyChanged += OnFieldPropertyChanged;
                field.FocusRequested += OnFieldFocusRequested;
                // Pulls the field's current text and state at once, so the box does not wait for
                // the next change.
                SyncFromField(field);
                ApplyFieldState(field);
            }
        }

        private void OnFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not InputField field) return;

            switch (e.PropertyName)
            {
                case nameof(InputField.Text):
                    SyncFromField(field);
                    break;
                case nameof(InputField.Rule):
                    ApplyMaxLength();
                    break;
                case nameof(InputField.Verdict):
                case nameof(InputField.Message):
                    ApplyFieldState(field);
                    break;
            }
        }

        private void OnFieldFocusRequested(object? sender, EventArgs e)
        {
            // Focus is posted rather than called inside the field's event, so it runs on a later
            // dispatcher pass.
            Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Loaded);
        }

        private void SyncFromField(InputField field)
        {
            // Skipped during an ongoing sync or when the texts already match; _syncing stops
            // OnPropertyChanged from writing the text back.
            if (_syncing || string.Equals(Text ?? string.Empty, field.Text, StringComparison.Ordinal)) return;
            _syncing = true;
            try { SetCurrentValue(TextProperty, field.Text); }
            finally { _syncing = false; }
        }

        private void ApplyFieldState(InputField field)
        {
            // Invalid needs both a message and a blocking state; advisory needs a message and an
            // advisory state.
            PseudoClasses.Set(":invalid", field.HasMessage && field.Blocks);
            PseudoClasses.Set(":advisory", field.HasMessage && field.IsAdvisory);
            // The theme's error line under the box says the field's message.
            DataValidationErrors.SetErrors(this, field.HasMessage ? new object[] { field.Message! } : null);
        }

        private void ApplyMaxLength()
        {
            // A rule's positive MaxLength wins. Otherwise the box's own base value applies, or 0,
            // which means no limit on a TextBox.
            if (EffectiveRule is { MaxLength: > 0 } rule)
                SetCurrentValue(MaxLengthProperty, rule.MaxLength);
            else
            {
                var baseLength = GetBaseValue(MaxLengthProperty);
                SetCurrentValue(MaxLengthProperty, baseLength.HasValue ? baseLength.Value : 0);
            }
        }

        private async void OnPastingFromClipboard(object? sender, RoutedEventArgs e)
        {
            // Without a rule, or when read-only, the TextBox's own paste goes ahead.
            if (EffectiveRule is null || IsReadOnly) return;
            // Marked handled before the await, so the default paste does not also run.
            e.Handled = true;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return;
            string? pasted;
            try { pasted = await clipboard.TryGetTextAsync(); }
            catch (InvalidOperationException) { return; }
            if (!string.IsNullOrEmpty(pasted)) PasteText(pasted);
        }

        /// <summary>Puts the keyboard in the box with the caret after what it holds.</summary>
        public void FocusInput()
        {
            Focus();
            CaretIndex = Text?.Length ?? 0;
        }

        public void PasteText(string pasted)
        {
            ArgumentNullException.ThrowIfNull(pasted);
            if (IsReadOnly) return;
            // Sanitised text is raised as text input, so it meets the same gate and regrouping as
            // typing. Text that sanitises to nothing inserts nothing.
            var clean = EffectiveRule?.SanitisePaste(pasted) ?? pasted;
            if (clean.Length > 0)
                RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = clean });
        }

        private string Proposed(string typed)
        {
            var text = Text ?? string.Empty;
            // Clamping covers a selection left beyond the end of shorter text. Example: text
            // "12345" with selection 1..3 and typed "9" gives "1" + "9" + "45" = "1945".
            var start = Math.Clamp(Math.Min(SelectionStart, SelectionEnd), 0, text.Length);
            var end = Math.Clamp(Math.Max(SelectionStart, SelectionEnd), 0, text.Length);
            return string.Concat(text.AsSpan(0, start), typed.AsSpan(), text.AsSpan(end));
        }
    }
}
