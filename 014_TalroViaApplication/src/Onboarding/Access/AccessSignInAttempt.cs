namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Domain.Security;

/// <summary>
/// One sign-in moment, reported back: which event it was, how the server
/// answered, and its stable server <c>code</c> when the answer says more than
/// the verdict alone can.
/// </summary>
public sealed record AccessSignInAttempt(AccessFlowEvent Event, SignInVerdict Verdict, string Code = "");
