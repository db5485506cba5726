using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The string keys the financial reports speak — one declaration the runner, its presentation
/// literals and the running window's keys-to-text map all read, so a key never lives in three
/// places that can drift.
/// </summary>
[EditionFeature(Feature.ReportingSuite)]
public static class ReportsFinancialStringKeys
{
    /// <summary>Column headings — the shared palette, each column stating what its number is.</summary>
    public const string ColumnLine = "reports.financial.column.line";
    /// <summary>
    /// Columns for comparing two periods: this one, the one before, and the change between them.
    /// </summary>
    public const string ColumnThisPeriod = "reports.financial.column.this-period";
    public const string ColumnLastPeriod = "reports.financial.column.last-period";
    public const string ColumnChange = "reports.financial.column.change";
    public const string ColumnType = "reports.financial.column.type";
    /// <summary>
    /// Spent, share and of-gross-profit columns belong to the spending breakdown.
    /// </summary>
    public const string ColumnSpent = "reports.financial.column.spent";
    public const string ColumnShare = "reports.financial.column.share";
    public const string ColumnOfGrossProfit = "reports.financial.column.of-gross-profit";
    public const string ColumnKind = "reports.financial.column.kind";
    public const string ColumnAccounts = "reports.financial.column.accounts";
    /// <summary>
    /// Movement columns read as a running balance: at start, money in, money out, now.
    /// </summary>
    public const string ColumnAtStart = "reports.financial.column.at-start";
    public const string ColumnMoneyIn = "reports.financial.column.money-in";
    public const string ColumnMoneyOut = "reports.financial.column.money-out";
    public const string ColumnNow = "reports.financial.column.now";
    public const string ColumnWhat = "reports.financial.column.what";
    public const string ColumnNumber = "reports.financial.column.number";
    public const string ColumnHowLong = "reports.financial.column.how-long";
    /// <summary>
    /// Owe columns and their difference pair with the customers-owe and you-owe tiles below.
    /// </summary>
    public const string ColumnCustomersOwe = "reports.financial.column.customers-owe";
    public const string ColumnYouOwe = "reports.financial.column.you-owe";
    public const string ColumnDifference = "reports.financial.column.difference";

    /// <summary>Row labels drawn from the shared palette — the owner's own words.</summary>
    public const string RowEverythingSpent = "reports.financial.row.everything-spent";
    /// <summary>
    /// Catch-all row for whatever falls outside the named lines, so the total still adds up.
    /// </summary>
    public const string RowAllOther = "reports.financial.row.all-other";
    public const string RowAllAccounts = "reports.financial.row.all-accounts";
    /// <summary>
    /// Closing row that sums the lines above it.
    /// </summary>
    public const string RowTotal = "reports.financial.row.total";

    /// <summary>Tile labels — the four ways of looking at profit, each its own words.</summary>
    public const string TileNetSales = "reports.financial.tile.net-sales";
    /// <summary>
    /// Net sales, gross profit, everything spent and net profit are the four profit tiles; each
    /// caption key sits beside the tile it explains.
    /// </summary>
    public const string TileGrossProfit = "reports.financial.tile.gross-profit";
    public const string TileEverythingSpent = "reports.financial.tile.everything-spent";
    public const string TileNetProfit = "reports.financial.tile.net-profit";
    /// <summary>
    /// Caption that frames a tile's figure as a share of sales.
    /// </summary>
    public const string CaptionOfSales = "reports.financial.caption.of-sales";
    public const string TileSpent = "reports.financial.tile.spent";
    public const string TileExpenses = "reports.financial.tile.expenses";
    public const string CaptionExpenseSpan = "reports.financial.caption.expense-span";
    public const string TilePaidFromCash = "reports.financial.tile.paid-from-cash";
    public const string CaptionOfSpent = "reports.financial.caption.of-spent";
    public const string TileLeftAfterExpenses = "reports.financial.tile.left-after-expenses";
    public const string CaptionNetProfitOfSales = "reports.financial.caption.net-profit-of-sales";
    public const string TileBiggest = "reports.financial.tile.biggest";
    public const string CaptionBiggest = "reports.financial.caption.biggest";
    public const string TileAllYourMoney = "reports.financial.tile.all-your-money";
    /// <summary>
    /// Caption for the all-your-money tile; the cash, banks and wallets tiles split that same
    /// figure.
    /// </summary>
    public const string CaptionWasOn = "reports.financial.caption.was-on";
    public const string TileInCash = "reports.financial.tile.in-cash";
    public const string TileInBanks = "reports.financial.tile.in-banks";
    public const string TileInWallets = "reports.financial.tile.in-wallets";
    public const string TileAtStart = "reports.financial.tile.at-start";
    public const string TileMoneyIn = "reports.financial.tile.money-in";
    public const string TileMoneyOut = "reports.financial.tile.money-out";
    public const string TileNow = "reports.financial.tile.now";
    public const string TileCustomersOwe = "reports.financial.tile.customers-owe";
    public const string CaptionCustomersOwing = "reports.financial.caption.customers-owing";
    public const string TileYouOwe = "reports.financial.tile.you-owe";
    public const string CaptionBillsUnpaid = "reports.financial.caption.bills-unpaid";
    public const string TileDifference = "reports.financial.tile.difference";
    /// <summary>
    /// Only one of owed-more or owe-more applies, depending on which side of the difference is
    /// larger.
    /// </summary>
    public const string CaptionOwedMore = "reports.financial.caption.owed-more";
    public const string CaptionOweMore = "reports.financial.caption.owe-more";
    /// <summary>
    /// What remains once both sides settle; its caption key follows it.
    /// </summary>
    public const string TileIfBothPaid = "reports.financial.tile.if-both-paid";
    public const string CaptionIfBothPaid = "reports.financial.caption.if-both-paid";

    /// <summary>Notices this window shows instead of a sheet.</summary>
    public const string NoticeNotEnteredYet = "reports.financial.notice.not-entered-yet";
    /// <summary>
    /// These keys replace a sheet or annotate one; they are keys, never display text.
    /// </summary>
    public const string NoticeOwnMoves = "reports.financial.notice.own-moves";
    public const string NoticeOneLinePerKind = "reports.financial.notice.one-line-per-kind";
    public const string NoticeWriteOffsApart = "reports.financial.notice.write-offs-apart";
    public const string NoticeOwedBasis = "reports.financial.notice.owed-basis";

    /// <summary>Labels the collection run builds its aging bands from.</summary>
    public const string BandNotYetDue = "reports.financial.band.not-yet-due";
    /// <summary>
    /// Bands are assembled from these pieces, so the day count is filled in through Fill rather
    /// than held in the key.
    /// </summary>
    public const string BandDays = "reports.financial.band.days";
    /// <summary>
    /// Labels the last, open-ended band.
    /// </summary>
    public const string BandOver = "reports.financial.band.over";

    /// <summary>The account report's one question — the account's own name for one account, "every account" named once for all — and the desktop's account choice force.</summary>
    public const string SubjectAccount = "reports.financial.subject.account";
    /// <summary>
    /// Used when no single account is chosen yet, prompting the operator to pick one.
    /// </summary>
    public const string SubjectChooseAccount = "reports.financial.subject.choose-account";
    /// <summary>
    /// Key for the desktop's account selector itself.
    /// </summary>
    public const string SubjectAccountChoice = "reports.financial.subject.account-choice";

    /// <summary>Fills one {name}-shaped parameter into a templated string.</summary>
    public static string Fill(string template, string name, string value)
        => (template ?? string.Empty).Replace("{" + name + "}", value ?? string.Empty, StringComparison.Ordinal);
}
