namespace TalroVia.Persistence.Startup;

/// <summary>
/// The result of attempting a launch: either the application continues or it does
/// not start. There is no third outcome and the application behind this verdict is
/// never constructed on the refusing paths.
/// </summary>
public sealed record LaunchVerdict(
    LaunchPhase Phase,
    LaunchRefusal? Refusal,
    LaunchOffer? Offer,
    string Diagnostic,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Refusal alone decides the outcome; Offer and Phase are not consulted, so a verdict built
    /// through the constructor with a null Refusal proceeds whatever else it carries.
    /// </summary>
    public bool Proceeded => Refusal is null;

    /// <summary>
    /// A proceeding verdict never carries a refusal or an offer, and its diagnostic defaults to
    /// empty rather than null, so callers can print it without a check.
    /// </summary>
    public static LaunchVerdict Proceed(LaunchPhase phase, TimeSpan elapsed, string diagnostic = "")
        => new(phase, null, null, diagnostic, elapsed);

    /// <summary>
    /// Every refusal must name an offer, so an operator who is stopped is always given something to
    /// do next, if only to quit.
    /// </summary>
    public static LaunchVerdict Refuse(
        LaunchPhase phase,
        LaunchRefusal refusal,
        LaunchOffer offer,
        string diagnostic,
        TimeSpan elapsed)
        => new(phase, refusal, offer, diagnostic, elapsed);
}
