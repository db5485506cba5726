using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One stock movement on a product's detail page — a line of its history.
/// </summary>
/// <param name="When">The stock date, as the shell writes dates.</param>
/// <param name="What">The stock movement, in words.</param>
/// <param name="WhatTone">How the stock movement is coloured.</param>
/// <param name="Document">The document the movement came from.</param>
/// <param name="CanOpenDocument">True when the document can be opened from the row.</param>
/// <param name="Change">The quantity, signed.</param>
/// <param name="Sign">Which way the number points.</param>
/// <param name="By">The staff member who moved the stock.</param>
/// <param name="Detail">The line's own note.</param>
/// <param name="SourceType">The kind of document the movement came from.</param>
/// <param name="SourceUid">The uid of that document.</param>
/// <param name="At">The moment recorded.</param>
public sealed record ProductHistoryRowViewModel(
    string When,
    string What,
    StatusTone WhatTone,
    string Document,
    bool CanOpenDocument,
    string Change,
    QuantitySign Sign,
    string By,
    string Detail,
    StockSourceType SourceType,
    Guid SourceUid,
    DateTimeOffset At = default)
{
    /// <summary>
    /// True when the document is shown as plain text rather than as a link.
    /// </summary>
    public bool ShowsPlainDocument => !CanOpenDocument;
}
