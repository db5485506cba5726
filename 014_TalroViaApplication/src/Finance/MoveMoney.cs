namespace TalroVia.Application.Finance;

using TalroVia.Core.Monetary;

/// <summary>
/// MoveMoney.
/// </summary>
public readonly record struct MoveMoney(
    Guid RequestKey,
    Guid FromAccountUid,
    Guid ToAccountUid,
    Money Amount,
    Money Fee,
    string Note,
    Boolean AllowOverdraft = false);
