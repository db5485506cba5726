/*
 * Enumerations used in customer credit handling: decisions, breach policies, limit sources and
 * due-date origins.
 */
namespace TalroVia.Domain.Customers;

public enum CreditDecision
{
    /// <summary>
    /// Values start at one, so a default zero matches no decision.
    /// </summary>
    Allow = 1,
    Block = 2,
    RequireApproval = 3,
    Warn = 4,
    ManuallyBlocked = 5
}

public enum CreditBreachPolicy
{
    Block = 1,
    RequireApproval = 2,
    WarnOnly = 3
}

public enum CreditLimitSource
{
    Customer = 1,
    Group = 2,
    ShopDefault = 3
}

public enum CreditDueOrigin
{
    Derived = 1,
    Overridden = 2
}
