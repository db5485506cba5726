using System;
using TalroVia.Presentation.Views;
using FluentIcons.Common;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One account row in the money list.</summary>
/// <param name="Icon">An <see cref="AccountKindIcon"/>, resolved to a glyph by the <see cref="Glyph"/> property.</param>
/// <param name="AtCounter">Held at the till (``this workstation'').</param>
/// <param name="IsNegative">The balance goes below zero. Carries the warning tone.</param>
/// <param name="IsTotal">General ledger, the all-accounts total row.</param>
/// <param name="BelowZeroText">Explanation of a negative balance.</param>
/// <param name="CanMoveUp">Whether the order arrows offer this row in that direction.</param>
/// <param name="CanMoveDown">See <see cref="CanMoveUp"/>.</param>
/// <param name="MoveUpName">Spoken name of the up arrow; it names the account it moves ("move the handset up"), so it is per row.</param>
/// <param name="MoveDownName">Spoken name of the down arrow.</param>
public sealed record MoneyAccountRowViewModel(
    Guid Uid,
    string Name,
    string Detail,
    string KindText,
    AccountKindIcon Icon,
    string CounterText,
    bool AtCounter,
    string LastText,
    string BalanceText,
    bool IsNegative,
    bool IsTotal)
{
    /// <summary>
    /// Empty unless set; shown only where ShowsBelowZero holds, so a total row never displays it.
    /// </summary>
    public string BelowZeroText { get; init; } = string.Empty;

    /// <summary>A negative balance is explained on account rows only, never on the total row.</summary>
    public bool ShowsBelowZero => IsNegative && !IsTotal;

    /// <summary>
    /// Both arrows default to false, so a row built without these settings offers no reordering.
    /// </summary>
    public bool CanMoveUp { get; init; }

    public bool CanMoveDown { get; init; }

    /// <summary>
    /// Left empty unless set, so an arrow with no name set has no spoken name.
    /// </summary>
    public string MoveUpName { get; init; } = string.Empty;

    public string MoveDownName { get; init; } = string.Empty;

    /// <summary>
    /// The glyph is looked up on every read from Icon, so it always follows the Icon the record was
    /// built or copied with.
    /// </summary>
    public Symbol Glyph => AccountChoice.GlyphOf(Icon);

    /// <summary>
    /// An empty Detail hides the detail line; Detail must not be null, or this read throws.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>The all-accounts total row is not an account: no name to label. <see cref="IsTotal"/> still says what
    /// it is; this turns the identity column off.</summary>
    public bool ShowsIdentity => !IsTotal;

    /// <summary>An account held elsewhere reads in the muted tone.</summary>
    public bool IsMutedCounter => !AtCounter;

    /// <summary>The kind icon's tone: cash/wallet green, a deposit/card blue; every other account sits in its neutral well.</summary>
    public StatusTone KindTone => Icon switch
    {
        AccountKindIcon.Cash or AccountKindIcon.Wallet => StatusTone.Positive,
        AccountKindIcon.Bank or AccountKindIcon.Card => StatusTone.Info,
        _ => StatusTone.Neutral,
    };
}
