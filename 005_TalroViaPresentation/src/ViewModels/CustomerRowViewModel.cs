using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One customer as the list prints it: name, detail, walk-in and archived markings, the balance
/// with its direction, and the last entry.
/// </summary>
public sealed record CustomerRowViewModel(
    Guid Uid,
    string Name,
    string Detail,
    bool IsWalkIn,
    bool IsArchived,
    string Balance,
    BalanceDirection Direction,
    string LastEntry)
{
    /// <summary>
    /// An empty detail counts as absent; the detail is not trimmed, so a detail of spaces still
    /// shows.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
}
