using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Access.Finishing;

/// <summary>
/// How the telephone page hands control back to sign-up: by going back, or by
/// finishing with the shop.
/// </summary>
public sealed record TelephoneSetupRequest(Action Back,
    Action<AccessFinishedShop> Finished);
