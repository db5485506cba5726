namespace TalroVia.Application.Onboarding.Access;

/// <summary>The result of both signup outcomes (Kickoff slice 5). On the <i>won</i> branch
/// <see cref="IssuedTrial"/> carries the signed tokens; on the <i>lost</i> branch it is <see langword="null"/>
/// — the response conveys reachability status and the contact channel, never an audit record or an allocation
/// outcome.</summary>
/// <param name="BusinessId">The created business (<see langword="null"/> is impossible — exactly one of the two
/// branches always produces one).</param>
/// <param name="ComputerNumber">The assigned computer number.</param>
/// <param name="Standing">Where the business is now standing.</param>
/// <param name="IssuedTrial">The trial token package (won branch only).</param>
/// <param name="SupportContact">The contact channel, always present on both branches.</param>
public sealed record BusinessCreated(
    Guid BusinessId,
    int ComputerNumber,
    CloudLicenceStanding Standing,
    IssuedLicenceToken? IssuedTrial,
    SupportContact SupportContact);
