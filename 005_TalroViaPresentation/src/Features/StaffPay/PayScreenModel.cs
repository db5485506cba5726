namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Views;

/// <summary>
/// One cash account a hand-over can move money into or out of.
/// </summary>
/// <param name="Uid">The account the value travels to.</param>
/// <param name="Name">Its operator-visible name.</param>
/// <param name="Detail">The line under the name.</param>
/// <param name="Kind">The line's icon.</param>
/// <param name="Balance">What the account holds right now.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayAccountOption(
    Guid Uid,
    string Name,
    string Detail,
    AccountKindIcon Kind,
    Money Balance);

/// <summary>
/// A receipt number counted more than once on a business day.
/// </summary>
/// <param name="Count">How many times the number was counted.</param>
/// <param name="Total">The value they carry, in money.</param>
/// <param name="Number">The receipt number.</param>
/// <param name="Note">The note about it.</param>
/// <param name="Day">The business day the numbers belong to.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayDoubleCount(
    int Count,
    Money Total,
    string Number,
    string Note,
    DateOnly Day);
