using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>A confirmed sale summarised without its lines; <see cref="LineCount"/> reports
/// how many lines it has.</summary>
public sealed record SaleSummary(
    Guid Uid,
    string BusinessNumber,
    DateOnly BusinessDay,
    DateTimeOffset OccurredAtUtc,
    Money Total,
    Guid CustomerUid,
    string CustomerName,
    Guid UserUid,
    Guid SessionUid,
    int Status,
    int LineCount,
    string PaymentMethods = "",
    string MatchedProduct = "");
