/*
 * Names the stages FinishAsync can report through its stageFinished callback.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum AccessFinishingStage
{
    AccountAnswered = 1,
    LicenceSettled = 2,
    Prepared = 3,
}
