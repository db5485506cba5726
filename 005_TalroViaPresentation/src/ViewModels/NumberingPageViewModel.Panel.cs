using System.Globalization;
using TalroVia.Application.Numbering;
using TalroVia.Core.Numbering;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The open panel's worked-out lines, and the Missing tab's periods and answer.
/// </summary>
public sealed partial class NumberingPageViewModel
{
    /// <summary>
    /// Works the panel's example, next-number problem and "looks different" line out from the
    /// draft, the typed next number and the series' floor.
    /// </summary>
    private void Recompute()
    {
        if (editor is null || saved is null)
        {
            ExampleText = string.Empty;
            NextProblem = string.Empty;
            LooksDifferentText = string.Empty;
            return;
        }

        var nextChanged = !string.Equals(nextText, savedNextText, StringComparison.Ordinal);
        var typedReadable = TryParseCount(nextText, out var typed);
        NextProblem = string.Empty;
        if (nextChanged)
        {
            if (!typedReadable)
            {
                NextProblem = Localiser.Text(SetupNumberingStringKeys.NextNotANumber);
            }
            else if (floor is { Known: true } known && SetupNumberingStringKeys.Refusal(known.Judge(typed)) is { } refusal)
            {
                NextProblem = Localiser.Text(refusal, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = formatter.Count(typed),
                    ["lowest"] = formatter.Count(known.LowestAllowed),
                });
            }
        }

        // The example shows the number the draft would give next: the typed one when it reads,
        // else where the counter stands, else the series' start.
        var number = nextChanged && typedReadable
            ? typed
            : floor is { Known: true } at ? at.CurrentNext : editor.Draft.StartingNumber;
        ExampleText = editor.Draft.TryBuild(out var series, out _) && number >= 0
            ? series.Render(number, series.OccasionOf(now(), calendar))
            : string.Empty;

        // Only a changed shape can make the next number look different from what the row shows.
        var before = OpenRow?.NextNumber ?? string.Empty;
        LooksDifferentText = editor.Draft != saved && ExampleText.Length > 0 && before.Length > 0
            && !string.Equals(DocumentNumberText.Isolate(ExampleText), before, StringComparison.Ordinal)
            ? Localiser.Text(SetupNumberingStringKeys.LooksDifferent, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["before"] = before,
                ["after"] = DocumentNumberText.Isolate(ExampleText),
            })
            : string.Empty;
    }

    /// <summary>
    /// The periods the chosen series can be checked over: the current and the previous one for a
    /// series that starts again, or all of it for one that never does.
    /// </summary>
    private void BuildPeriods()
    {
        var row = selectedMissingSeries is { } choice
            ? numbers.Rows.FirstOrDefault(candidate => candidate.SeriesUid == choice.Uid)
            : null;
        if (row?.Definition is not { } definition || !definition.TryBuild(out var model, out _))
        {
            periodChoices = Array.Empty<NumberingPeriodChoice>();
            selectedPeriod = null;
            return;
        }

        var instant = now();
        if (model.ResetRule.Reset == NumberingResetPeriod.Never)
        {
            periodChoices = [new NumberingPeriodChoice(Localiser.Text(SetupNumberingStringKeys.PeriodAll), instant)];
        }
        else
        {
            var current = model.ResetRule.PeriodOf(instant, calendar);
            var choices = new List<NumberingPeriodChoice>
            {
                new(PeriodLabel(SetupNumberingStringKeys.PeriodCurrent, model, instant), instant),
            };
            // The previous period is reached from the day before the current one began.
            if (current.FirstBusinessDay is { } first)
            {
                var before = new DateTimeOffset(first.AddDays(-1).ToDateTime(new TimeOnly(12, 0)), instant.Offset);
                choices.Add(new NumberingPeriodChoice(PeriodLabel(SetupNumberingStringKeys.PeriodPrevious, model, before), before));
            }

            periodChoices = choices;
        }

        selectedPeriod = periodChoices[0];
    }

    /// <summary>Puts a gap report on the Missing tab: one row per gap, the verdict and its limits.</summary>
    private void Present(NumberingGapReport report, NumberingSeriesDefinition? definition, DateTimeOffset instant)
    {
        var series = definition is not null && definition.TryBuild(out var built, out _) ? built : null;
        var occasion = series?.OccasionOf(instant, calendar);
        string Number(long value) => series is not null && occasion is not null && value >= 0
            ? DocumentNumberText.Isolate(series.Render(value, occasion))
            : formatter.Count(value);

        gapRows = [.. report.Gaps.Select(gap => new NumberingGapRow(
            gap.FirstMissingNumber == gap.LastMissingNumber
                ? Number(gap.FirstMissingNumber)
                : Localiser.Text(SetupNumberingStringKeys.GapRange, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["from"] = Number(gap.FirstMissingNumber),
                    ["to"] = Number(gap.LastMissingNumber),
                }),
            formatter.Count(gap.MissingCount),
            Localiser.Text(gap.IsUnexplained ? SetupNumberingStringKeys.StatusLook : SetupNumberingStringKeys.StatusExplained),
            Localiser.Text(SetupNumberingStringKeys.Cause(gap.Cause)),
            gap.IsUnexplained))];

        hasUnexplained = report.HasUnexplainedGaps;
        var unexplained = report.Gaps.Count(gap => gap.IsUnexplained);
        var count = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = unexplained.ToString(CultureInfo.InvariantCulture),
        };
        if (hasUnexplained)
        {
            verdictLead = Localiser.Text(unexplained == 1 ? SetupNumberingStringKeys.VerdictLookOne : SetupNumberingStringKeys.VerdictLookMany, count);
            verdictText = Localiser.Text(SetupNumberingStringKeys.VerdictLookText, count);
        }
        else
        {
            verdictLead = gapRows.Count > 0 ? Localiser.Text(SetupNumberingStringKeys.VerdictExplainedLead) : string.Empty;
            verdictText = gapRows.Count > 0 ? Localiser.Text(SetupNumberingStringKeys.VerdictExplainedText) : string.Empty;
        }

        // What the check could not prove, one line each.
        checkLimits = new List<string>();
        if (!report.IsHeadVerified)
        {
            checkLimits.Add(Localiser.Text(SetupNumberingStringKeys.NoteHead));
        }

        if (!report.IsTailVerified)
        {
            checkLimits.Add(Localiser.Text(SetupNumberingStringKeys.NoteTail));
        }

        if (report.CounterDisagreesWithDocuments)
        {
            checkLimits.Add(Localiser.Text(SetupNumberingStringKeys.NoteDisagree));
        }

        if (report.Gaps.Any(gap => gap.Cause == NumberingGapCause.StillScanning))
        {
            checkLimits.Add(Localiser.Text(SetupNumberingStringKeys.NoteNotSearched));
        }
    }
}
