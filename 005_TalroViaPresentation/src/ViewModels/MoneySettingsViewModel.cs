using System;
using TalroVia.Application.Finance;
using TalroVia.Domain.Finance;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One way to settle a charged total, named and explained in the active language.</summary>
public sealed record SettleModeChoice(CardSettleMode Mode, string Name, string Hint)
{
    /// <summary>
    /// The choice list displays the localised name rather than the record's default text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One settlement on the waiting list, with its title, figures and due date as the screen shows them. The screen fills
/// <see cref="ReceivedText"/> for the open row.
/// </summary>
public sealed class CardSettlementRowViewModel
{
    /// <summary>
    /// Internal, so rows are built only inside this assembly with text already resolved.
    /// </summary>
    internal CardSettlementRowViewModel(
        CardSettlementRecord source,
        string title,
        string figures,
        string due,
        string reason,
        string receivedText)
    {
        Source = source;
        Title = title;
        Figures = figures;
        Due = due;
        Reason = reason;
        // Settable, unlike the other members, because the screen fills it later for the opened
        // row.
        ReceivedText = receivedText;
    }

    public CardSettlementRecord Source { get; }

    public string Title { get; }

    public string Figures { get; }

    public string Due { get; }

    public string Reason { get; }

    /// <summary>
    /// An empty reason means nothing to show; the view hides the reason line.
    /// </summary>
    public bool HasReason => Reason.Length > 0;

    /// <summary>The open row's body, which the screen fills for the opened row.</summary>
    public string ReceivedText { get; set; }
}

/// <summary>
/// A money account below zero, one line of the negative-balance reminder: the account's identity, the operator's sentence, and
/// whether the operator may fund it or move money out of it here.
/// </summary>
/// <param name="Uid">The account's identity, which Fund or Move names when the operator picks it.</param>
/// <param name="Line">The operator's sentence for this account.</param>
/// <param name="CanFund">Whether funding this account here is open.</param>
/// <param name="CanMove">Whether moving money out of this account is open.</param>
public sealed record NegativeAccountItem(Guid Uid, string Line, bool CanFund, bool CanMove);

/// <summary>One way choice: its token and the name the operator reads.</summary>
public sealed record WayShortcutChoice(string Token, string Name)
{
    /// <summary>
    /// The list displays the name rather than the token.
    /// </summary>
    public override string ToString() => Name;
}
