/*
 * Holds one stock journal entry as preformatted text, with flags computed from the fields for the
 * view; the pack fields default to empty, which leaves both pack flags false.
 */
using System;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One line of a product's stock journal, ready for the timeline.</summary>
public sealed record StockMovementLineViewModel(
    string When,
    string Reason,
    string Document,
    bool CanOpenDocument,
    string By,
    string ChangeText,
    string Unit,
    QuantitySign Sign,
    string Balance,
    string Note,
    StockSourceType SourceType,
    Guid SourceUid,
    string BalancePacks = "",
    string ChangePacks = "",
    DateTimeOffset At = default)
{
    /// <summary>
    /// This is the inverse of CanOpenDocument, so exactly one document presentation is active.
    /// </summary>
    public bool ShowsPlainDocument => !CanOpenDocument;
    /// <summary>
    /// True only when a caller supplied non-empty pack text.
    /// </summary>
    public bool HasChangePacks => ChangePacks.Length > 0;
    public bool HasBalancePacks => BalancePacks.Length > 0;
}
