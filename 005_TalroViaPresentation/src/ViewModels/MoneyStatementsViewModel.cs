using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of a statement card: the same shape as a report line, arranged by <see cref="Kind"/>.</summary>
/// <remarks>
/// <para>
/// <paramref name="Kind"/> decides the weight: a heading is the group name, a child account sits under its
/// heading, and a plain line is the normal case. Subtotals and the total are the emphasised lines.
/// </para>
/// <para>
/// <paramref name="AccountCode"/> and <paramref name="AccountUid"/> name the account a line was read off. They stay
/// at 0 and <see cref="Guid.Empty"/> on a line that is not an account.
/// </para>
/// </remarks>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed record MoneyStatementRow(
    string Label,
    string Detail,
    string Amount,
    string Amount2,
    string Amount3,
    MoneyStatementRowKind Kind,
    int AccountCode = 0,
    Guid AccountUid = default)
{
    /// <summary>True when there is a detail line to print under the label.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>True for the lines the eye should land on first — the subtotal and the total.</summary>
    public bool IsEmphasised =>
        Kind is MoneyStatementRowKind.Total or MoneyStatementRowKind.Subtotal;

    /// <summary>True when this row is a subtotal.</summary>
    public bool IsSubtotal => Kind == MoneyStatementRowKind.Subtotal;

    /// <summary>True when this row is the statement's total.</summary>
    public bool IsTotal => Kind == MoneyStatementRowKind.Total;

    /// <summary>True when this row is a group heading.</summary>
    public bool IsHeading => Kind == MoneyStatementRowKind.Heading;

    /// <summary>True when this row is an account under a heading.</summary>
    public bool IsChild => Kind == MoneyStatementRowKind.Child;

    /// <summary>True when this row is a plain line or a child account.</summary>
    public bool IsPlain => Kind is MoneyStatementRowKind.Line or MoneyStatementRowKind.Child;

    /// <summary>
    /// True when this line points at one named account, so drilling it has something to open.
    /// </summary>
    /// <remarks>
    /// A line that was not read off a named account leaves both at 0 and <see cref="Guid.Empty"/>.
    /// </remarks>
    public bool CanDrill => IsPlain && (AccountCode != 0 || AccountUid != Guid.Empty);

    /// <summary>How many amount columns the statement carries, <b>including</b> the current one (which is <see cref="Amount"/>).</summary>
    public int Columns { get; init; } = 1;

    /// <summary>True when the first amount column is drawn.</summary>
    public bool HasAmount => Amount.Length > 0 || Columns > 1;

    /// <summary>True when the second amount column is drawn.</summary>
    public bool HasAmount2 => Columns >= 2;

    /// <summary>True when the third amount column is drawn.</summary>
    public bool HasAmount3 => Columns >= 3;
}

/// <summary>One statement card: a title, a caption, its rows, up to four column headings and a note.</summary>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed record MoneyStatementCard(
    string Title,
    string Caption,
    IReadOnlyList<MoneyStatementRow> Rows,
    string Header1 = "",
    string Header2 = "",
    string Header3 = "",
    string Header4 = "",
    string Note = "")
{
    /// <summary>True when there are column headings to draw above the figures.</summary>
    public bool HasHeaders => Header1.Length > 0;

    /// <summary>True when there is a second column to head.</summary>
    public bool HasHeader2 => Header2.Length > 0;

    /// <summary>True when there is a third column to head.</summary>
    public bool HasHeader3 => Header3.Length > 0;

    /// <summary>True when there is a fourth column to head.</summary>
    public bool HasHeader4 => Header4.Length > 0;

    /// <summary>True when the card has a caption to draw under its title.</summary>
    public bool HasCaption => Caption.Length > 0;

    /// <summary>True when there is a note to read under the rows.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>True when the card has no rows to print.</summary>
    public bool IsEmpty => Rows.Count == 0;
}

/// <summary>One figure in the summary band above the statements.</summary>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed record MoneyStatementTile(string Label, string Text, StatTone Tone);

/// <summary>One reconciliation the statements are expected to agree under.</summary>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed record MoneyStatementTie(string Text, bool Agrees);

/// <summary>One paying entry that sits behind a statement account's total.</summary>
/// <remarks>
/// <paramref name="SortAt"/> is the instant the entry was journalled and is what the lines are put in
/// order by. It defaults to <c>default(DateTimeOffset)</c> when not given.
/// </remarks>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed record MoneyStatementDrillRow(
    string When,
    string What,
    string Amount,
    DateTimeOffset SortAt = default);

/// <summary>The finance operations the statements screen needs, and the three it can do without.</summary>
[EditionFeature(Feature.MoneyManagementStatements)]
public sealed class MoneyStatementsServices(
    StatementOperations statements,
    ViewMoneyAccountsOperation accounts,
    ViewAccountStatementOperation accountStatements,
    ILocaliser localiser,
    IValueFormatter formatter,
    Func<UserActor> actor,
    Func<DateOnly> today,
    Func<DayOfWeek> firstDayOfWeek,
    Func<DateTimeOffset, DateOnly> dayOf,
    Func<UserActor, CancellationToken, Task<StatementTieReadings>> readTies,
    Currency currency,
    Func<UserActor, CancellationToken, Task<StoreCreditOwedFigures?>>? storeCreditOwed = null)
{
    /// <summary>Prepares the statements.</summary>
    public StatementOperations Statements { get; } = statements ?? throw new ArgumentNullException(nameof(statements));

    /// <summary>Lists the money accounts.</summary>
    public ViewMoneyAccountsOperation Accounts { get; } = accounts ?? throw new ArgumentNullException(nameof(accounts));

    /// <summary>Reads back one named account's entries.</summary>
    public ViewAccountStatementOperation AccountStatements { get; } = accountStatements ?? throw new ArgumentNullException(nameof(accountStatements));

    /// <summary>Localises the screen's text.</summary>
    public ILocaliser Localiser { get; } = localiser ?? throw new ArgumentNullException(nameof(localiser));

    /// <summary>Renders monetary amounts in the shop's convention.</summary>
    public IValueFormatter Formatter { get; } = formatter ?? throw new ArgumentNullException(nameof(formatter));

    /// <summary>Supplies the authenticated actor for authorised reads.</summary>
    public Func<UserActor> Actor { get; } = actor ?? throw new ArgumentNullException(nameof(actor));

    /// <summary>The clock's current local date.</summary>
    public Func<DateOnly> Today { get; } = today ?? throw new ArgumentNullException(nameof(today));

    /// <summary>The first day of the week this tenant's week runs from.</summary>
    public Func<DayOfWeek> FirstDayOfWeek { get; } = firstDayOfWeek ?? throw new ArgumentNullException(nameof(firstDayOfWeek));

    /// <summary>Converts an entry's instant to the calendar day it happened on.</summary>
    public Func<DateTimeOffset, DateOnly> DayOf { get; } = dayOf ?? throw new ArgumentNullException(nameof(dayOf));

    /// <summary>Reads the figures the tie-out checks are built from.</summary>
    public Func<UserActor, CancellationToken, Task<StatementTieReadings>> ReadTies { get; } = readTies ?? throw new ArgumentNullException(nameof(readTies));

    /// <summary>The shop's currency.</summary>
    public Currency Currency { get; } = currency;

    /// <summary>
    /// Reads the store credit still owed; null when it is not wired.
    /// </summary>
    public Func<UserActor, CancellationToken, Task<StoreCreditOwedFigures?>>? StoreCreditOwed { get; } = storeCreditOwed;

    /// <summary>Opens a money account's drill-down surface; null in tests that never use it.</summary>
    public MoneyStatementsSurfaceFactory? OpenLineSurface { get; init; }

    /// <summary>Reads the books' own check of themselves; null in tests that don't wire it.</summary>
    public Func<IReadOnlyList<MoneyStatementTie>>? ReadBooksCheck { get; init; }
}
