namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// One default that visibly changes when a business with data moves to another business type.
/// </summary>
/// <param name="Kind">Which default changes, and in which direction.</param>
public sealed record BusinessTypeDifference(BusinessTypeDifferenceKind Kind);
