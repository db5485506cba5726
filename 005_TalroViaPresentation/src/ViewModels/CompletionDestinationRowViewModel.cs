using FluentIcons.Common;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the <see cref="CompletionViewModel"/> destination
/// picker. Immutable; the presentation fields are already resolved to
/// display strings, the persisted identity rides along in
/// <see cref="PrinterUid"/>.</summary>
public sealed record CompletionDestinationRowViewModel(
    CompletionDestination Destination,
    Symbol Icon,
    string Label,
    string Detail,
    string Badge,
    string KeyHint,
    bool IsSelected,
    bool IsDisabled,
    bool IsDone,
    bool IsNotChosen,
    bool IsLive,
    Guid? PrinterUid = null)
{
    /// <summary>Whether the row shows a detail line - kept as an explicit
    /// flag rather than a <c>string?</c> so the widget can bind the visible
    /// text through <see cref="Detail"/> and keep the deciding comparison
    /// here, where it is testable.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Whether the row shows a badge pill.</summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>Whether the row shows a key hint.</summary>
    public bool HasKeyHint => KeyHint.Length > 0;
}
