/*
 * Gives the modes for entering training and the outcomes, including two refusals and a failed
 * copy.
 */
namespace TalroVia.Application.Training;

public enum TrainingEntryMode { Refresh = 1, Resume = 2 }

public enum TrainingEntryOutcome
{
    Applied = 1,
    RefusedPepperDiffers = 2,
    RefusedNothingToResume = 3,
    CopyFailed = 4
}
