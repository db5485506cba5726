using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>what one bill reads as, the whole list through, and the due column.</summary>
[EditionFeature(Feature.Operations)]
internal static class PurchaseBillWords
{
    /// <summary>what one bill reads as, to be told; the tone it is drawn in.</summary>
    internal static (string Text, StatusTone Tone) Status(BillStatus status, ILocaliser localiser) => status switch
    {
        BillStatus.Voided => (localiser.Text(PurchaseBillsStringKeys.StatusVoided), StatusTone.Danger),
        BillStatus.Paid => (localiser.Text(PurchaseBillsStringKeys.StatusPaid), StatusTone.Positive),
        BillStatus.Overdue => (localiser.Text(PurchaseBillsStringKeys.StatusOverdue), StatusTone.Danger),
        BillStatus.PartiallyPaid => (localiser.Text(PurchaseBillsStringKeys.StatusPart), StatusTone.Warn),
        _ => (localiser.Text(PurchaseBillsStringKeys.StatusUnpaid), StatusTone.Info),
    };

    /// <summary>When the bill wants to be paid.</summary>
    internal static string Due(PurchaseBillRow row, DateTimeOffset now, ILocaliser localiser, IValueFormatter formatter)
    {
        // A settled or voided bill is due nothing, so the due cell is left blank.
        if (row.Status is BillStatus.Paid or BillStatus.Voided)
        {
            return string.Empty;
        }
        // Overdue wording goes before the due date is looked at, so a late bill always shows days
        // late.
        if (row.DaysOverdue > 0)
        {
            return localiser.Plural(PurchaseBillsStringKeys.DueLate, row.DaysOverdue, Count(formatter, row.DaysOverdue));
        }
        // No due date means the bill is payable on receipt.
        if (row.DueAtUtc is not { } due)
        {
            return localiser.Text(PurchaseBillsStringKeys.DueOnReceipt);
        }
        // Rounds up, so 1.2 days left reads as 2 days. Anything at or below zero, a past time
        // included, reads as due today, because lateness is reported only through DaysOverdue.
        var days = (int)Math.Ceiling((due - now).TotalDays);
        return days > 0
            ? localiser.Plural(PurchaseBillsStringKeys.DueIn, days, Count(formatter, days))
            : localiser.Text(PurchaseBillsStringKeys.DueToday);
    }

    /// <summary>The count as the formatter writes it.</summary>
    internal static Dictionary<string, string> Count(IValueFormatter formatter, long count)
        => new(StringComparer.Ordinal) { ["count"] = formatter.Count(count) };

    /// <summary>A list with one named word in it.</summary>
    internal static Dictionary<string, string> Named(string name, string value)
        => new(StringComparer.Ordinal) { [name] = value };
}
