/*
 * Dev seed outcomes start at one, so a default zero names no verdict.
 */
namespace TalroVia.Composition;

public enum DevSeedVerdict
{
    Applied = 1,
    AlreadyApplied = 2,
    Disabled = 3,
    NotOnboarded = 4,
    UnknownValue = 5,
    MissingValue = 6,
    NotInThisEdition = 7,
    Refused = 8,
    Failed = 9,
    AppliedWithFailures = 10,
}
