namespace TalroVia.Presentation;

/// <summary>
/// Opens a money account's put-in or take-out session over the shell and answers once it ends:
/// true when an amount was recorded.
/// </summary>
public interface IMoneyAccountFunding
{
    /// <summary>Money put into the account.</summary>
    Task<bool> PutMoneyInAsync(Guid accountUid);

    /// <summary>Money taken out of the account.</summary>
    Task<bool> TakeMoneyOutAsync(Guid accountUid);
}
