using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The POS's one cost rule for serial intake: a reader with
/// `ProductViewCost` crosses untouched; one without crosses without the
/// received cost and without any row's cost.
/// </summary>
[EditionFeature(Feature.SerialNumbers)]
internal static class SerialIntakeCost
{
    /// <summary>
    /// Both the header cost and every row's cost are cleared, so cost cannot reach the engine
    /// through either field.
    /// </summary>
    internal static SerialIntake ForReader(SerialIntake request, UserActor actor) =>
        actor.Permissions.Has(Permissions.ProductViewCost)
            ? request
            : request with
            {
                ReceivedCost = null,
                Rows = request.Rows?.Select(
                    row => row with
                    {
                        Cost = null
                    }).ToArray()
            };
}
