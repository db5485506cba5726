using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

// The account of the returns themselves: the sales that were given back,
// who returned them, who approved them, which items came back, and what the
// money was.

// One line of one return. The Reason is carried in full on every line.
[EditionFeature(Feature.ReturnsBook)]
public readonly record struct ReturnRow(
    Guid ReturnUid, string ReturnNumber, DateOnly BusinessDay, DateTimeOffset OccurredAtUtc,
    Guid SaleUid, string SaleNumber, bool WithoutInvoice,
    Guid CustomerUid, string CustomerName,
    Guid UserUid, string UserName,
    Guid ApproverUid,
    string Reason,
    Guid ProductUid, string ProductName,
    Quantity Quantity,
    Money Net, Money Tax, Money Total,
    bool Restocked,
    int Disposition);

// The return account. One verdict over the whole thing; Truncated says
// whether the lines shown are all of the set.
[EditionFeature(Feature.ReturnsBook)]
public readonly record struct ReturnReport(
    SalesSuiteVerdict Verdict,
    ReportRange Range,
    // May be null on a default instance; read Lines instead.
    IReadOnlyList<ReturnRow> Rows,
    // The whole set, not the lines shown. Zero on a refusal. On a Reported
    // day with nothing in it, also zero, which is what NothingHappened is for.
    Money Total,
    int LinesInWholeSet,
    int DocumentsInWholeSet,
    int WithoutInvoiceCount,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
  /// <summary>
  /// A default instance carries null Rows. This turns that into an empty list so Count and
  /// enumeration still work.
  /// </summary>
  public IReadOnlyList<ReturnRow> Lines => Rows ?? Array.Empty<ReturnRow>();

  /// <summary>
  /// On a refusal or an empty day both counts are zero, so this is false. Example: 200 lines shown
  /// of 350 gives true.
  /// </summary>
  public bool Truncated => Lines.Count < LinesInWholeSet;

  /// <summary>
  /// A refusal also has zero lines, so the verdict check is what tells an empty Reported day apart
  /// from a refused one.
  /// </summary>
  public bool NothingHappened =>
      Verdict == SalesSuiteVerdict.Reported && LinesInWholeSet == 0;

  /// <summary>
  /// The counts are zero and the total, generation time and currency are left at their defaults, so
  /// none of them describe real data.
  /// </summary>
  public static ReturnReport Refused(SalesSuiteVerdict verdict, ReportRange range) =>
      new(verdict, range, Array.Empty<ReturnRow>(),
          default, 0, 0, 0, default, default);
}
