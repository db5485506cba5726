/*
 * Accumulates days and minutes into buckets, one bucket per pair of divisor and split. Each bucket
 * also records the earliest and latest day it has taken. Add looks for an existing bucket with an
 * equal Divisor and Split. If none matches, it creates a new bucket and appends it to the caller's
 * list, then adds the amounts to it.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>Days and minutes added up per rate divisor, with the stretch of days they cover.</summary>
[EditionFeature(Feature.StaffPay)]
internal sealed class PayBucket
{
    /// <summary>
    /// A new bucket starts with From and To on its first day, and Days and Minutes at zero; Add
    /// then adds that day's amounts.
    /// </summary>
    private PayBucket(int divisor, MonthDivisor? split, DateOnly day)
    {
        Divisor = divisor;
        Split = split;
        From = day;
        To = day;
    }

    public int Divisor { get; }
    public MonthDivisor? Split { get; }
    public decimal Days { get; private set; }
    public int Minutes { get; private set; }
    public DateOnly From { get; private set; }
    public DateOnly To { get; private set; }

    public static void Add(List<PayBucket> buckets, int divisor, MonthDivisor? split, DateOnly day, decimal days, int minutes)
    {
        var bucket = buckets.Find(b => b.Divisor == divisor && b.Split == split);
        if (bucket is null)
        {
            bucket = new PayBucket(divisor, split, day);
            buckets.Add(bucket);
        }

        bucket.Days += days;
        bucket.Minutes += minutes;
        // Days may arrive in any order, and From and To only ever widen. For example, adding the
        // 5th and then the 2nd leaves From on the 2nd and To on the 5th.
        if (day < bucket.From) bucket.From = day;
        if (day > bucket.To) bucket.To = day;
    }
}
