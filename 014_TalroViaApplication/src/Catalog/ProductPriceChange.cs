using TalroVia.Application.Security;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>One recorded price change on one named field.</summary>
public sealed record ProductPriceChange(
    DateTimeOffset At,
    Guid UserUid,
    string UserName,
    ProductPriceField Field,
    Money? Before,
    Money? After);
