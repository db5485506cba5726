using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One sentence of an account's conversation, ready to print.
/// </summary>
[EditionFeature(Feature.CustomerAccounts)]
public sealed record AccountLineViewModel(
    Guid Uid,
    string Date,
    string What,
    string Details,
    string YouGave,
    string YouGot,
    string Balance,
    string Caption,
    BalanceDirection Direction,
    bool CanVoid,
    string VoidLabel,
    Guid? RefundUid = null,
    DateTimeOffset At = default);
