namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// How this client classifies a failed background registration.
/// </summary>
public enum BackgroundRegistrationClass
{
    /// <summary>
    /// Decides what a failed background registration does next: retry, resend without a ticket, ask
    /// for sign-in again, or stop.
    /// </summary>
    RetryLater = 1,
    SendWithoutTicket = 2,
    SignInAgain = 3,
    RefusedForGood = 4,
}
