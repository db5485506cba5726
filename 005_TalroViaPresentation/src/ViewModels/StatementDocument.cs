using TalroVia.Application.Customers;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One figure of a customer statement, already resolved for the printer:
/// its role, label, value, caption and direction.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record StatementFigureCell(
    StatementFigureRole Role,
    string Label,
    string Value,
    string Caption,
    StatementDirection Direction)
{
    /// <summary>
    /// Opening and Closing both count as balance rows, so a statement's two balance figures render
    /// alike regardless of which end they sit at.
    /// </summary>
    public bool IsBalance => Role is StatementFigureRole.Opening or StatementFigureRole.Closing;

    /// <summary>
    /// Got is singled out from the other movement roles so it can be styled apart from balances.
    /// </summary>
    public bool IsGot => Role == StatementFigureRole.Got;

    /// <summary>
    /// Every role that is neither a balance nor Got falls here, so the three flags are mutually
    /// exclusive and exactly one is true for any cell.
    /// </summary>
    public bool IsPlain => !IsBalance && !IsGot;
}

/// <summary>
/// The shop head the statement prints: its name, its detail lines, its
/// logo and an optional band.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record StatementShop(
    string Name,
    IReadOnlyList<string> Details,
    InvoiceLogo Logo,
    string? Band = null);

/// <summary>
/// The customer a statement is printed for, with their contact details
/// and balance.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record StatementCustomer(
    Guid Uid,
    string Name,
    string? Phone,
    string? Address,
    LedgerBalance? Balance);

/// <summary>
/// What sending a statement reported back: whether it was saved, under
/// which file name, whether an app was opened, and whether it went to the
/// clipboard or was pasted.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public readonly record struct StatementShareResult(
    bool Saved,
    string FileName,
    bool AppOpened,
    bool OnClipboard = false,
    bool Pasted = false);
