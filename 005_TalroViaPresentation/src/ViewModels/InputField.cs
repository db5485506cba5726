using System;
using System.ComponentModel;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One typed field, whatever the text is: the thing that makes "validate and normalise a field" one answer rather than a rule at every site.</summary>
/// <remarks>
/// It owns the text, knows its <see cref="Rule"/>, keeps the verdict and warning, and is the
/// only place a field is ever checked. A field that bypasses it is the bug it exists to end.
/// </remarks>
public sealed class InputField : INotifyPropertyChanged
{
    private readonly ILocaliser _localiser;
    private readonly Func<decimal, string>? _formatNumber;
    private IInputRule _rule;
    private string _text = string.Empty;
    private string? _message;
    private InputVerdict _verdict;
    private InputField? _confirms;

    /// <summary>Builds a field with <paramref name="rule"/>, marked required when <paramref name="isRequired"/>.</summary>
    /// <param name="formatNumber">The shell's culture-faithful number formatting for decimals; <see langword="null"/> only where no shell exists to supply one.</param>
    public InputField(IInputRule rule, ILocaliser localiser, bool isRequired = false, Func<decimal, string>? formatNumber = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(localiser);
        _rule = rule;
        _localiser = localiser;
        _formatNumber = formatNumber;
        IsRequired = isRequired;
    }

    /// <summary>Raised when the text, the rule, the message or the verdict changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when something should put the cashier's cursor in this field.</summary>
    /// <remarks>The ViewModel asks for it (a refused save lands them where they can fix it); the view decides how, because focus is rendering.</remarks>
    public event EventHandler? FocusRequested;

    /// <summary>The rule the field is judged by. Replaceable: a screen's rule can depend on something typed elsewhere (a discount's limit, for one), and the field is the one thing both have.</summary>
    public IInputRule Rule
    {
        get => _rule;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Only a different rule instance notifies; the text is not judged again here, and the
            // verdict stays until the next Commit, Check or Reassess.
            if (!ReferenceEquals(_rule, value))
            {
                _rule = value;
                Notify(nameof(Rule));
            }
        }
    }

    /// <summary>Whether the shell should give the field word capitalisation, as the rule says.</summary>
    public bool CapitalisesWords => _rule.CapitalisesWords;

    /// <summary>What the cashier has typed (or what the form was opened with). Setting it is the cashier's text; normalising happens in <see cref="Commit"/> and on <see cref="Check"/>, not on <see cref="Text"/>, so typing is never fought.</summary>
    public string Text
    {
        get => _text;
        set
        {
            var next = value ?? string.Empty;
            if (!string.Equals(_text, next, StringComparison.Ordinal))
            {
                _text = next;
                Notify(nameof(Text));
            }
        }
    }

    /// <summary>Whether an empty field is refused rather than read as "not given".</summary>
    public bool IsRequired { get; set; }

    /// <summary>How <see cref="Report"/> words a verdict when the screen needs more than the field's own say-so about which fact is being refused — which number it was, which field it was judged against. <see langword="null"/> keeps <see cref="InputMessages.Text"/>.</summary>
    public Func<InputVerdict, string?>? MessageOverride { get; set; }

    /// <summary>The other PIN or password field a choice has to match. <see langword="null"/> has nothing to match against.</summary>
    /// <remarks>
    /// A field confirms only another PIN or password field, and the kind is asserted here once
    /// rather than at every call site.
    /// </remarks>
    public InputField? Confirms
    {
        get => _confirms;
        set
        {
            // Checked against the rule at the moment of assignment; a rule replaced later is not
            // checked again here.
            if (value is not null && _rule.Kind is not (InputKind.Pin or InputKind.Password))
                throw new ArgumentException("Only a PIN or a password field confirms another.", nameof(value));

            _confirms = value;
        }
    }

    /// <summary>The reason the field is not acceptable, if there is one. Empty when there is nothing to say.</summary>
    public string? Message
    {
        get => _message;
        private set
        {
            if (!string.Equals(_message, value, StringComparison.Ordinal))
            {
                _message = value;
                Notify(nameof(Message));
                Notify(nameof(HasMessage));
            }
        }
    }

    /// <summary>Whether there is a reason to show — a warning, a hard refusal or advice.</summary>
    public bool HasMessage => Message is { Length: > 0 };

    /// <summary>The verdict on what the cashier has typed.</summary>
    public InputVerdict Verdict
    {
        get => _verdict;
        private set
        {
            // No equality check, so every report re-raises all four properties even when the
            // verdict has not changed.
            _verdict = value;
            Notify(nameof(Verdict));
            Notify(nameof(Severity));
            Notify(nameof(IsAdvisory));
            Notify(nameof(Blocks));
        }
    }

    /// <summary>How the verdict weighs.</summary>
    public InputSeverity Severity => _verdict.Severity;

    /// <summary>Whether the verdict is advice the cashier may ignore.</summary>
    public bool IsAdvisory => _verdict.Severity == InputSeverity.Advisory;

    /// <summary>Whether the verdict stops the form from being committed.</summary>
    public bool Blocks => _verdict.Blocks;

    /// <summary>Normalises what was typed, judges it, and keeps the answer.</summary>
    public InputVerdict Commit()
    {
        // Normalising goes through Text, so a change the rule makes is notified to the view before
        // the verdict is.
        Text = _rule.Normalise(_text);
        return Report(Matched(_rule.Validate(_text)));
    }

    /// <summary>Normalises what was typed, refuses an empty required field, otherwise judges it, and keeps the answer.</summary>
    public InputVerdict Check()
    {
        Text = _rule.Normalise(_text);
        // Required-ness is tested on the normalised text, so a field of spaces counts as empty.
        if (IsRequired && _text.Trim().Length == 0)
        {
            return Report(InputVerdict.Refuse(InputProblem.Required));
        }

        return Report(Matched(_rule.Validate(_text)));
    }

    /// <summary>Makes the verdict a refusal the cashier is told, whatever the text says on its own — for a refusal only a screen's own facts settle (the amount exceeds <i>this</i> product's price): the screen decides and says, the field does not.</summary>
    public void Refuse(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Problem None with severity Refused: the field blocks, but the words come from the screen
        // and not from InputMessages.
        Verdict = new InputVerdict(InputProblem.None, InputSeverity.Refused);
        Message = message;
    }

    /// <summary>A screen's own say-so about what accepted text means beyond the rule: the judgement to show, or <see langword="null"/> when the rule is all there is to say.</summary>
    public Func<InputJudgement?>? Judgement { get; set; }

    /// <summary>Judges the field again, <b>without disturbing what the cashier has typed</b> (unlike <see cref="Check"/>, which also normalises the text): used when what the judgement compares it against changes under the text. No-op when the text was not accepted by the field's own rule or there is no <see cref="Judgement"/>.</summary>
    public void Reassess()
    {
        // When the field's own rule refuses the text, the existing refusal and its message are
        // left untouched.
        if (!_rule.Validate(_text).IsAccepted || Judgement is null)
        {
            return;
        }

        Report(Matched(_rule.Validate(_text)));
    }

    /// <summary>Empties the field and forgets its verdict and message, for a form clearing for the next item without walking off the page.</summary>
    public void Clear()
    {
        Text = string.Empty;
        ClearMessage();
    }

    /// <summary>Forgets the field's verdict and message without disturbing the text.</summary>
    public void ClearMessage()
    {
        Verdict = InputVerdict.Accepted;
        Message = null;
    }

    /// <summary>Raises <see cref="FocusRequested"/>, so the shell can put the cashier's cursor in this field. A field that is not attached to a control simply has nothing subscribed.</summary>
    public void RequestFocus()
    {
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The text as its <see cref="Money"/> in <paramref name="currency"/>, when the rule is a number rule and the text reads as one.</summary>
    /// <remarks>
    /// False rather than a throw for what the field does not hold (a text field, or an amount the currency has no room for): judgement has already said so, and a commit handler asking is the normal path, not an error path.
    /// </remarks>
    public bool TryGetMoney(Currency currency, out Money amount)
    {
        amount = default;
        // The text is trimmed before reading, though it is not normalised here, so this reads
        // whatever was last typed or committed.
        if (_rule is not NumericRule numeric || !numeric.TryRead(_text.Trim(), out var value))
        {
            return false;
        }

        try
        {
            amount = Money.FromDecimal(value, currency);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // An amount the currency cannot hold is reported as false, the same as text that is
            // not a number.
            return false;
        }
    }

    /// <summary>The text as its <see cref="Quantity"/> in <paramref name="unit"/>, when the rule is a number rule and the text reads as one.</summary>
    /// <remarks>
    /// The same unread-is-false rule as <see cref="TryGetMoney"/>.
    /// </remarks>
    public bool TryGetQuantity(Unit unit, out Quantity quantity)
    {
        ArgumentNullException.ThrowIfNull(unit);

        quantity = default;
        if (_rule is not NumericRule numeric || !numeric.TryRead(_text.Trim(), out var value))
        {
            return false;
        }

        try
        {
            quantity = Quantity.FromDecimal(value, unit);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>The text read as a plain decimal number, when the rule is a number rule and the text reads as one.</summary>
    /// <remarks>Used for numbers that are not money.</remarks>
    public bool TryGetNumber(out decimal value)
    {
        value = default;
        return _rule is NumericRule numeric && numeric.TryRead(_text.Trim(), out value);
    }

    private InputVerdict Matched(InputVerdict own)
    {
        // Only an accepted, non-empty value is compared with its partner; an empty field or an
        // existing refusal passes through unchanged. The comparison is exact and case-sensitive.
        if (!own.IsAccepted || _confirms is null || _text.Length == 0 || string.Equals(_text, _confirms.Text, StringComparison.Ordinal))
        {
            return own;
        }

        // Any kind other than Pin is reported as a password mismatch, since the Confirms setter
        // only allows these two kinds.
        return InputVerdict.Refuse(_rule.Kind == InputKind.Pin ? InputProblem.Mismatch : InputProblem.PasswordMismatch);
    }

    private InputVerdict Report(InputVerdict verdict)
    {
        // The say-so the rule cannot make: an overpayment is a number the rule read fine — what makes it
        // an overpayment is what is due. The screen judges, the field carries the judgement, and what a
        // cashier hears is read here and nowhere the ViewModel and the form could disagree about.
        var message = MessageOverride?.Invoke(verdict) ?? InputMessages.Text(_localiser, verdict, _formatNumber);
        // A screen's judgement replaces an accepted verdict only; a refusal keeps the rule's own
        // wording. A judgement can raise the severity of a value the rule accepted.
        if (verdict.IsAccepted && Judgement?.Invoke() is { } judged)
        {
            verdict = new InputVerdict(InputProblem.None, judged.Severity);
            message = judged.Message;
        }

        // The verdict is set before the message, so a view reading HasMessage on a verdict change
        // may still see the old message.
        Verdict = verdict;
        Message = message;
        return verdict;
    }

    private void Notify(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>What a screen's own judgement says about settled text: how heavily, and in what words.</summary>
public readonly record struct InputJudgement(InputSeverity Severity, string Message);
