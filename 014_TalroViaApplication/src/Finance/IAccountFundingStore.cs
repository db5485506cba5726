namespace TalroVia.Application.Finance;

/// <summary>
/// The seam money put into or taken out of an account is posted through.
/// </summary>
public interface IAccountFundingStore
{
    /// <summary>
    /// One call posts money into or out of an account.
    /// </summary>
    AccountFundingWriteResult Post(AccountFundingWrite write);
}
