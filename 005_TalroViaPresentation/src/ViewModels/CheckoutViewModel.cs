using System;
using System.Threading;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Input;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Record struct: equality compares every positional and init member, so two rows with the same
/// values count as the same row.
/// </summary>
public readonly record struct TenderLineViewModel(
    int LineNo, string MethodName, string Amount, string RemoveLabel, string BalanceAfter, Symbol Icon)
{
    /// <summary>
    /// Defaults to true, so a row can be removed unless the host sets this to false.
    /// </summary>
    public bool CanRemove { get; init; } = true;

    /// <summary>
    /// Pre-format "Device: &lt;name&gt;" line shown between the method name and
    /// the authorization code (or the balance line when no authorization occurred).
    /// </summary>
    public string DeviceText { get; init; } = string.Empty;

    /// <summary>
    /// Pre-format "Code: &lt;authorization&gt;" line. When set, the BalanceAfter row is
    /// hidden — the code already implies the device processed the charge.
    /// </summary>
    public string CodeText { get; init; } = string.Empty;
    /// <summary>
    /// Both null and empty count as no device, so leaving the default empty string hides the device
    /// line.
    /// </summary>
    public bool HasDevice    => DeviceText is { Length: > 0 };

    /// <summary>
    /// Pre-format "Split: &lt;who owes&gt; — &lt;when&gt;" line for a BNPL tender line.
    /// When set, this replaces <see cref="BalanceAfter"/>, just like CodeText.
    /// </summary>
    public string SplitText { get; init; } = string.Empty;
    /// <summary>
    /// Same rule as HasDevice: a null or empty SplitText means no split line.
    /// </summary>
    public bool HasSplit => SplitText is { Length: > 0 };

    /// <summary>
    /// True when this row can be reopened for edit (gift card swiped, raw code typed,
    /// or BNPL split recorded). Cash and per-tap tenders leave the reference empty —
    /// the pencil stays hidden because there's nothing worth re-opening for.
    /// </summary>
    public bool CanEdit { get; init; }

    /// <summary>
    /// Amount-aware automation name for the per-row edit pencil, e.g.
    /// "Enter gift card code" / "Split Affirm". Pre-formatted by the host
    /// since the method name and tooltip verb both flow from the same point.
    /// </summary>
    public string EditLabel { get; init; } = string.Empty;
}

/// <summary>
/// One quick-tender button (cash, credit, per-method). Cash and Credit surface
/// even when their *_ID settings are unset — clicking presents a "no method
/// configured" error instead of silently doing nothing.
///
/// Ordinal is the legacy 1-9 hotkey (1=gift card, reserved; 2=credit;
/// 3=cash; 4+=per-method display order).
///
/// AutomationName is the screen-reader-friendly verb the button speaks —
/// e.g. "Pay with cash tender." It's distinct from Label so the brand
/// initial alone can render as the button content while the AutomationProperties:
/// Name still reads naturally to VoiceOver / Orca / NVDA / Narrator.
/// </summary>
public readonly record struct QuickTenderViewModel(
    int Ordinal, string Label, string Shortcut, string AutomationName);

/// <summary>
/// One option in the edit-payment picker (gift card / credit card / credit /
/// cash / per-tap device). Cash has no Shortcut because the picker binds keys
/// only to physical device methods — first letters would clash with 1/2/3.
/// IsSelected paints the card with the selected diagonal while AccountLabel
/// fills in once the worker resolves a BNPL customer.
///
/// IsUnavailable + UnavailableReason surface why a charge-sale tender can't
/// be picked right now — e.g. BNPL with no customer attached, or a physical
/// method whose device hasn't been wired up. The card stays in the deck so the
/// customer can read WHY instead of wondering where their method went; clicks
/// are no-op'd in the VM gate. ReferenceHint reads the same way (industry
/// idiom: the hint sits ahead of validation) and disappears once something
/// is typed. SwipeHint mirrors the legacy "Swipe card now" / "Swipe gift card
/// now" prompts — the typable-ref screens put Enter-to-confirm beside it
/// because the operator may either scan or key.
/// </summary>
public readonly record struct PaymentMethodChoiceViewModel(
    Guid Uid, string Name, string Shortcut, Symbol Icon, bool IsSelected, string AccountLabel)
{
    /// <summary>
    /// A null or empty AccountLabel hides the account row.
    /// </summary>
    public bool HasAccountLabel => AccountLabel is { Length: > 0 };
    /// <summary>
    /// Defaults to false; only a host that sets it marks the card unavailable, and
    /// UnavailableReason is then optional.
    /// </summary>
    public bool IsUnavailable { get; init; }
    public string? UnavailableReason { get; init; }
    /// <summary>
    /// A card can be unavailable with no reason shown; this only reports whether there is text to
    /// display.
    /// </summary>
    public bool HasUnavailableReason => UnavailableReason is { Length: > 0 };
}

/// <summary>
/// One presentable gift-card / credit-card reference field — Approval or
/// Reference. Code matches the [PaymentReferenceData.PaymentReferenceCode].
/// AutomationName mirrors the screen-reader audit contract: clear name, hint,
/// language. Rule is the canonical InputRule the field scans for soft-keyboard
/// funnel-through; the VM exposes both so the View layer can attach the rule's
/// classifier to its CharTextBox without a switch expression.
/// </summary>
public readonly record struct PaymentReferenceFieldViewModel(
    string Code, string Label, string Value, bool IsRequired, string OptionalLabel)
{
    /// <summary>
    /// Built fresh on each read from Code, so a row whose Code changes through a with-expression
    /// always gets the matching rule.
    /// </summary>
    public IInputRule Rule => InputRules.PaymentReference(Code);
}

/// <summary>
/// Credit-policy context the Checkout page resolves from Application — the gate
/// and evaluation function for whoever's on the sale ticket. Bundled so the VIP
/// checkout overload doesn't sprout a parameter per credit seam, and so a caller
/// running without credit policy (tests, the credit-free default) leaves
/// <see cref="Evaluate"/> null and the deck behaves exactly as before.
/// </summary>
public readonly record struct CreditSaleContext(
    Guid CustomerUid,
    bool IsPermitted,
    bool HasCreditMethod)
{
    /// <summary>
    /// Left null when no credit policy applies; callers must check for null before calling it.
    /// </summary>
    public Func<Money, CreditVerdict>? Evaluate { get; init; }

    /// <summary>
    /// Takes the amount, the verdict and an optional note, and can be cancelled; a null result
    /// means no approval was given.
    /// </summary>
    public Func<Money, CreditVerdict, string?, CancellationToken,
         Task<CreditApproval?>>? ApproveCredit { get; init; }
}
