/*
 * Defines an account statement as one row per posting, holding debit, credit and running balance,
 * plus a report that carries a verdict, the required permission, the account, the range, opening
 * and closing amounts and the rows. Derived members give null-safe rows and lookups, the net
 * movement, and a flag for a reported ledger with no movements. Two factories build empty reports
 * for a refused request and for a missing account choice.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Reporting;

/// <summary>Account statement / ledger detail.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.Reporting)]
public readonly record struct AccountStatementRow(
    System.Guid PostingUid,
    System.DateOnly BusinessDay,
    int SourceType,
    System.Guid SourceUid,
    Money Debit,
    Money Credit,
    Money Balance);

/// <summary>Financial statement output for movement-bearing accounts.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.Reporting)]
public sealed record AccountStatementReport(
    FinancialReportVerdict Verdict,
    PermissionKey Required,
    int AccountCode,
    string LabelKey,
    ReportRange Range,
    Money Opening,
    IReadOnlyList<AccountStatementRow> Rows,
    Money Closing,
    bool Truncated)
{
    /// <summary>
    /// Backing field for Numbers, set only through its init accessor, so it stays null when no
    /// initializer supplies it.
    /// </summary>
    private readonly IReadOnlyDictionary<System.Guid, string> numbers;

    /// <summary>Movement rows, never omitted from a reported ledger.</summary>
    public IReadOnlyList<AccountStatementRow> Movements => Rows ?? System.Array.Empty<AccountStatementRow>();

    /// <summary>Total account movement across the range.</summary>
    public Money Movement => Closing - Opening;

    /// <summary>Reported ledger without movement — shown and spoken, not hidden.</summary>
    public bool NothingMoved => Verdict == FinancialReportVerdict.Reported && Movements.Count == 0;

    /// <summary>
    /// Init-only and not computed from Rows here, so it keeps its default unless a caller sets it.
    /// </summary>
    public Money Debits { get; init; }

    public Money Credits { get; init; }

    public bool IsMoney { get; init; }

    /// <summary>Display numbers by voucher identity — never paired to rows by position.</summary>
    public IReadOnlyDictionary<System.Guid, string> Numbers
    {
        // A fresh empty dictionary comes back on each read while unset, so lookups never hit null.
        get => numbers ?? new Dictionary<System.Guid, string>();
        init => numbers = value;
    }

    /// <summary>
    /// Rows are empty and the range and money fields are default, while the permission and account
    /// code are kept. NothingMoved is false because the verdict is not Reported.
    /// </summary>
    public static AccountStatementReport Refused(PermissionKey required, int accountCode) =>
        new(
            FinancialReportVerdict.StatementRefused,
            required,
            accountCode,
            string.Empty,
            default,
            default,
            Array.Empty<AccountStatementRow>(),
            default,
            false);

    /// <summary>
    /// Account code 0 and an empty label mark that no account was chosen.
    /// </summary>
    public static AccountStatementReport NoAccount() =>
        new(
            FinancialReportVerdict.SubjectNotChosen,
            Permissions.ReportViewFinancial,
            0,
            string.Empty,
            default,
            default,
            Array.Empty<AccountStatementRow>(),
            default,
            false);
}
