using TalroVia.Application.Security;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>The price changes of one item inside a span of days.</summary>
public sealed record ProductHistoryRequest(Guid ProductUid, DateOnly From, DateOnly To);

/// <summary>One recorded price change on one named field.</summary>
public sealed record ProductPriceChange(
    DateTimeOffset At,
    Guid UserUid,
    string UserName,
    ProductPriceField Field,
    Money? Before,
    Money? After);
