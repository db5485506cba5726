namespace TalroVia.Presentation.ViewModels;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// A payment for received devices, as shown for confirmation.
/// </summary>
/// <param name="Paid">What is taken off now.</param>
/// <param name="Total">The whole bill, for the sanity check.</param>
/// <param name="Seller">The name shown above it.</param>
/// <param name="Method">How it is paid.</param>
/// <param name="AccountUid">The account it is paid into.</param>
/// <param name="Devices">The devices it names.</param>
/// <param name="Products">The products it names.</param>
[EditionFeature(Feature.Stock)]
public sealed record DevicePaymentConfirmation(
    Money Paid,
    Money Total,
    string Seller,
    string Method,
    Guid? AccountUid,
    int Devices,
    int Products);
