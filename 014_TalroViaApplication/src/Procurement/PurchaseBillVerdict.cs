using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What annulling a supplier bill came to, as the endpoint returns it. The causes a caller must be
/// able to act on - a bill already annulled, one nobody can name - are distinct members.
/// </summary>
[EditionFeature(Feature.PurchaseBookkeeping)]
public enum PurchaseBillVerdict
{
    /// <summary>Annulled, and the money it moved out has been brought back.</summary>
    Applied = 1,

    /// <summary>No bill is recorded under the identifier - it may have been annulled on another device: refresh before retrying.</summary>
    NotFound = 2,

    /// <summary>The bill is already annulled.</summary>
    AlreadyVoided = 3,

    /// <summary>A receipt for supplier goods moves stock out and a receipt for the generic supplier moves none, so a bill with either cannot be taken back without knowing which.</summary>
    CannotBeVoided = 4,

    /// <summary>A component's payment has been entered against this bill since it was read - the bill no longer agrees with the money, and annulling it now would be wrong in a way that cannot be seen afterwards. Reopen it and void it again.</summary>
    HasPayments = 5,

    /// <summary>The annulment would reverse the VAT or the Income Tax Ordinance withholding after the matching periodic return has been filed.</summary>
    PeriodFinalized = 6,
}
