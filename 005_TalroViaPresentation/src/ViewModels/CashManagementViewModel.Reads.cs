using TalroVia.Application.Payments;
using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The count table's rows, the typed amounts, and the filters the movements and past tills are read with.</summary>
public sealed partial class CashManagementViewModel
{
    /// <summary>Adds one note or coin to the count table; a typed count re-reads the table's total.</summary>
    private void AddDenomination(decimal face, bool note)
    {
        var row = new DenominationRowViewModel(face, note, Formatter, currency.DecimalPlaces);
        row.Changed += (_, _) => Refresh();
        Denominations.Add(row);
    }

    /// <summary>Reads a typed amount in the business's number format and currency; blank text reads as nothing.</summary>
    private bool TryRead(string? text, out Money amount)
    {
        amount = Money.Zero(currency);
        return !string.IsNullOrWhiteSpace(text) && Formatter.TryParseAmount(text, out amount);
    }

    /// <summary>
    /// The movements filter in effect: everything this till (or the till chosen) did in the period, for one
    /// person and one direction when those are chosen; unfiltered, this session's own movements.
    /// </summary>
    private CashMovementFilter CurrentFilter()
    {
        var (fromUtc, toUtc) = PeriodInstants();
        CashDirection? direction = onlyIn && !onlyOut ? CashDirection.In : onlyOut && !onlyIn ? CashDirection.Out : null;
        Guid? sessionUid = !showEverything && period is null && !IsOtherTill ? session?.Uid : null;
        return new CashMovementFilter(
            sessionUid,
            IsOtherTill ? till : registerUid(),
            person == Guid.Empty ? null : person,
            direction,
            fromUtc,
            toUtc,
            MovementPageSize);
    }

    /// <summary>The past tills filter in effect: this till (or the till chosen), closed by the person chosen, in the period.</summary>
    private RegisterSessionFilter CurrentSessionFilter()
    {
        var (fromUtc, toUtc) = PeriodInstants();
        return new RegisterSessionFilter(
            IsOtherTill ? till : registerUid(),
            person == Guid.Empty ? null : person,
            fromUtc,
            toUtc,
            SessionHistoryPageSize);
    }

    /// <summary>The chosen period as instants: from the start of its first business day to the start of the day after its last; none without a period.</summary>
    private (DateTimeOffset? FromUtc, DateTimeOffset? ToUtcExclusive) PeriodInstants()
    {
        if (period is not { } preset) return (null, null);
        ReportRange range = ReportRange.Of(preset, today(), firstDayOfWeek());
        var zone = Formatter.TimeZone;
        return (zone.ToInstant(range.From.ToDateTime(TimeOnly.MinValue)).Utc,
            zone.ToInstant(range.To.AddDays(1).ToDateTime(TimeOnly.MinValue)).Utc);
    }
}
