using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// What the orders dashboard asked: a reporting range, an optional comparison
/// range, and optional register and user filters.
/// </summary>
public sealed record OrdersDashboardSearch(
    DateOnly From,
    DateOnly To,
    DateOnly? CompareFrom,
    DateOnly? CompareTo,
    Guid? RegisterUid,
    Guid? UserUid,
    bool Moments);

/// <summary>
/// One business date's sales (count and total).
/// </summary>
public readonly record struct DashboardDay(
    DateOnly Day,
    Money Sales,
    int SaleCount);

/// <summary>
/// One business date's returns (total).
/// </summary>
public readonly record struct ReturnDay(
    DateOnly Day,
    Money Returns);

/// <summary>
/// One sale's position in time and its total.
/// </summary>
public readonly record struct DashboardMoment(
    DateTimeOffset AtUtc,
    Money Total);

/// <summary>
/// One payment method and its total.
/// </summary>
public readonly record struct DashboardPayment(
    Guid MethodUid,
    string MethodName,
    Money Amount);
