/*
 * Projects onboarding progress into a checklist. Each step in the sequence except Summary becomes
 * an item: Done and Skipped carry over, and any other status counts as Remaining. A fixed list of
 * outstanding gaps follows the items. The three counts are recomputed from Items on every read.
 */
namespace TalroVia.Application.Onboarding;

public readonly record struct OnboardingChecklistItem(
    OnboardingStep Step,
    OnboardingChecklistState State);

public sealed record OnboardingChecklist(
    IReadOnlyList<OnboardingChecklistItem> Items,
    IReadOnlyList<OnboardingGap> Outstanding,
    bool IsComplete)
{
    public int DoneCount =>
        Items.Count(item => item.State == OnboardingChecklistState.Done);

    public int SkippedCount =>
        Items.Count(item => item.State == OnboardingChecklistState.Skipped);

    public int RemainingCount =>
        Items.Count(item => item.State == OnboardingChecklistState.Remaining);

    public static OnboardingChecklist Project(
        OnboardingProgress progress, bool taxRegistered)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var items = new List<OnboardingChecklistItem>();
        foreach (var step in OnboardingSteps.Sequence)
        {
            // Summary gets no item, so the Done, Skipped and Remaining counts cover the other
            // steps only.
            if (step == OnboardingStep.Summary)
            {
                continue;
            }
            items.Add(new OnboardingChecklistItem(
                step,
                progress.StatusOf(step) switch
                {
                    OnboardingStepStatus.Done => OnboardingChecklistState.Done,
                    OnboardingStepStatus.Skipped =>
                        OnboardingChecklistState.Skipped,
                    _ => OnboardingChecklistState.Remaining
                }));
        }
        // These three gaps are listed whatever the progress; tax rates join them only when
        // taxRegistered is true, giving four.
        List<OnboardingGap> outstanding =
        [
            OnboardingGap.VerifiedBackup,
            OnboardingGap.HardwareUntested,
            OnboardingGap.FormatsNotApplied
        ];
        if (taxRegistered)
        {
            outstanding.Add(OnboardingGap.TaxRates);
        }
        // IsComplete is taken from progress, not derived from the item states.
        return new OnboardingChecklist(
            items, outstanding, progress.IsComplete);
    }
}
