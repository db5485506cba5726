/*
 * Holds one row of the shortcut editor: a heading, a detail row, or a shortcut line with its keys,
 * capture state, clash choices and localised labels. Properties have internal setters and raise no
 * change events themselves; code in the same assembly fills them in and then calls Raise so
 * bindings refresh. The computed flags derive from Kind, IsChanged, IsOff, IsCapturing and
 * HasClash, so they follow automatically once those values change.
 */
using FluentIcons.Common;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

public sealed class ShortcutEditRowViewModel : LocalisedViewModel
{
    internal ShortcutEditRowViewModel(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public string Heading { get; internal set; } = string.Empty;
    public bool IsHeading { get; internal set; }
    public int Count { get; internal set; }

    public FluentIcons.Common.Symbol Icon { get; internal set; }

    public bool IsDetail { get; internal set; }

    /// <summary>
    /// A row is a line only when it is neither a heading nor a detail row.
    /// </summary>
    public bool IsLine => !IsHeading && !IsDetail;

    internal Func<string> NameSource { get; set; } = () => string.Empty;

    internal Func<string> PlaceSource { get; set; } = () => string.Empty;

    public SalesCommand Command { get; internal set; }
    public ShortcutEditKind Kind { get; internal set; }
    internal TenderShortcut? Method { get; set; }
    internal ShortcutChord? FixedChord { get; set; }

    public string Name { get; internal set; } = string.Empty;
    public string PlaceText { get; internal set; } = string.Empty;
    public IReadOnlyList<ShortcutEditCap> Caps { get; internal set; } = [];
    public string KeyText { get; internal set; } = string.Empty;
    public string WasText { get; internal set; } = string.Empty;
    public bool IsChanged { get; internal set; }
    public bool HasWas => WasText.Length > 0;
    public bool CanChange => Kind == ShortcutEditKind.Command;
    public bool IsMethod => Kind == ShortcutEditKind.Method;
    public bool IsFixed => Kind == ShortcutEditKind.Fixed;
    public bool IsOff { get; internal set; }
    /// <summary>
    /// Putting back is offered only for a changed, editable command that is not capturing keys or
    /// showing a clash.
    /// </summary>
    public bool CanPutBack => CanChange && IsChanged && !IsCapturing && !HasClash;

    internal bool OffersTurnOff { get; set; }

    /// <summary>
    /// Turning off requires both an editable command and OffersTurnOff, and is hidden once the row
    /// is changed, already off, capturing, or clashing.
    /// </summary>
    public bool CanTurnOff
        => CanChange && OffersTurnOff && !IsChanged && !IsOff && !IsCapturing && !HasClash;

    public bool ShowsChange => CanChange && !IsCapturing && !HasClash;
    public string SlotText { get; internal set; } = string.Empty;
    public bool IsCapturing { get; internal set; }
    public string ChangeLabel { get; internal set; } = string.Empty;
    public string PutBackLabel { get; internal set; } = string.Empty;
    public string TurnOffLabel { get; internal set; } = string.Empty;
    public bool SlotIsBad { get; internal set; }
    public string SayText { get; internal set; } = string.Empty;
    public bool HasSay => SayText.Length > 0;
    public bool SayIsBad { get; internal set; }
    public bool SayIsInfo => HasSay && !SayIsBad;
    public string CancelLabel { get; internal set; } = string.Empty;
    public string ApplyLabel { get; internal set; } = string.Empty;
    public string EscKey { get; internal set; } = string.Empty;
    public string EnterKey { get; internal set; } = string.Empty;
    public string ClashTitle { get; internal set; } = string.Empty;
    public IReadOnlyList<ShortcutClashOption> ClashOptions { get; internal set; } = [];
    public bool HasClash { get; internal set; }
    public string ClashHint { get; internal set; } = string.Empty;
    public bool IsOther { get; internal set; }

    /// <summary>
    /// Detail rows are never live, even if capture or clash flags are set on them.
    /// </summary>
    public bool IsLive => !IsDetail && (IsCapturing || HasClash);

    public string NoteText { get; internal set; } = string.Empty;

    public bool HasNote => NoteText.Length > 0;

    /// <summary>
    /// A plain row is an ordinary line that is not live and not marked IsOther.
    /// </summary>
    public bool IsPlain => IsLine && !IsLive && !IsOther;

    public string AccessibleName => Name + ": " + KeyText;

    /// <summary>
    /// Passes an empty property name, which by PropertyChanged convention tells bindings that every
    /// property may have changed. The plain auto-property setters raise nothing themselves, so this
    /// is what refreshes the view.
    /// </summary>
    internal void Raise() => Notify(string.Empty);

    /// <summary>
    /// Left empty, so any localised text comes only from the labels set on the row.
    /// </summary>
    protected override void Resolve()
    {
    }
}
