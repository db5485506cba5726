using System;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The tab's drafts against what was last read: the baseline, the two dirty tests, the
/// shift box and the change tool's confirm.</summary>
public sealed partial class StaffMemberPayTabViewModel
{
    private (PayBasisKind? Kind, DateOnly? From, string Amount) basisBaseline;
    private ProfileDraft profileBaseline;

    /// <summary>
    /// Puts the last read values into both drafts and keeps them as the baseline the dirty tests
    /// compare with.
    /// </summary>
    private void TakeBaseline()
    {
        if (setup is not { } shown)
        {
            return;
        }

        var current = shown.Current;
        basis = BasisChoices.FirstOrDefault(each => each.Kind == (current?.Kind ?? PayBasisKind.None));
        fromDate = current?.EffectiveFrom;
        AmountField.Text = current is { Kind: not PayBasisKind.None } ? services.Formatter.Editable(current.Amount) : string.Empty;
        AmountField.ClearMessage();

        var profile = shown.Profile;
        weeklyOff = WeekdaySet.From(profile.WeeklyOffDays);
        StandardField.Text = services.Formatter.Number(profile.StandardMinutes / 60m, 2);
        shiftText = profile.ShiftStart is { } start ? timeRule.Format(start) : string.Empty;
        overtimeOn = profile.OvertimeMultiplier is not null || profile.OvertimeAmountPerHour is not null;
        overtimeKind = OvertimeKinds.FirstOrDefault(each => each.IsFixedAmount == profile.OvertimeAmountPerHour is not null);
        MultipleField.Text = profile.OvertimeMultiplier is { } times ? services.Formatter.Number(times, 2) : string.Empty;
        OvertimeAmountField.Text = profile.OvertimeAmountPerHour is { } perHour ? services.Formatter.Editable(perHour) : string.Empty;
        paysOffs = paysOffsTouched ? paysOffs : profile.PaysIsDefault ? DefaultPaysOffs() : profile.PaysWeekOffsAndHolidays;

        basisBaseline = (basis?.Kind, fromDate, AmountField.Text);
        profileBaseline = CaptureProfile();
        OnDraftChanged();
    }

    /// <summary>Whether the basis draft differs from what was read.</summary>
    private bool BasisDirty() => setup is not null
        && ((basis?.Kind, fromDate) != (basisBaseline.Kind, basisBaseline.From) || !SameAmount(AmountField.Text, basisBaseline.Amount));

    /// <summary>The amount box shows the figure in the shop's own grouping ("1,500" for the "1500" read), which is the
    /// same amount and no change.</summary>
    private bool SameAmount(string? shown, string read) =>
        services.Formatter.TryParseAmount(shown ?? string.Empty, out var typed) && services.Formatter.TryParseAmount(read, out var stored)
            ? typed == stored
            : (shown ?? string.Empty) == read;

    /// <summary>Whether the profile draft differs from what was read.</summary>
    private bool ProfileDirty() => setup is not null && CaptureProfile() != profileBaseline;

    /// <summary>The shift box as a start and end time ("9:00–17:00", read on a 24-hour clock unless a half says am or
    /// pm) or a start time alone: blank is no shift, text that is not a time is refused. The start is what is kept.</summary>
    private bool TryShift(bool report, out TimeOnly? shift)
    {
        shift = null;
        if (shiftText.Trim().Length == 0)
        {
            return true;
        }

        var ends = shiftText.Split(['–', '-'], 2);
        var clock = services.Formatter.Profile with { TwelveHourClock = false };
        if (ends.Length == 2
                ? TimeInput.TryParse(ends[0], clock, out var start) && TimeInput.TryParse(ends[1], clock, out _)
                : timeRule.TryRead(shiftText, out start))
        {
            shift = start;
            return true;
        }

        if (report)
        {
            shiftMessage = services.Localiser.Text(StaffMemberPayStringKeys.RefuseShift);
            Notify(nameof(ShiftMessage));
            Notify(nameof(HasShiftMessage));
        }

        return false;
    }

    /// <summary>
    /// Saves the change tool's rate: it becomes the basis draft and is sent on its own, an unsaved
    /// profile draft kept. The tool closes once saved and says why when refused.
    /// </summary>
    public async Task ConfirmChangeAsync()
    {
        if (!changeOpen || busy)
        {
            return;
        }

        basis = changeBasis;
        fromDate = changeFrom;
        AmountField.Text = ChangeAmountField.Text;
        OnDraftChanged();
        if (await SaveCoreAsync(includeProfile: false).ConfigureAwait(true) && refusal.Length == 0)
        {
            CloseDialog();
            return;
        }

        changeError = refusal.Length > 0 ? refusal : fromMessage.Length > 0 ? fromMessage : AmountField.Message ?? string.Empty;
        Notify(nameof(ChangeError));
        Notify(nameof(HasChangeError));
    }
}
