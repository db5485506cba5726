using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>One entry of a person's pay-basis history — the date it takes
/// effect, its revision, whether it still stands, the kind and amount, and who
/// set it and when.</summary>
[EditionFeature(Feature.StaffServices)]
public sealed record PayBasisHistoryRow(
    DateOnly EffectiveFrom,
    int Revision,
    bool Stands,
    PayBasisKind Kind,
    Money Amount,
    string SetByName,
    DateTimeOffset SetAt);
