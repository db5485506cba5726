using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance;

/// <summary>The outcome of a cash expense.</summary>
/// <param name="Verdict">What happened.</param>
/// <param name="ExpenseUid">The expense's identity — <see cref="Guid.Empty"/> unless it Applied or Replayed.</param>
/// <param name="DocumentNumber">The printed reference — empty unless Applied or Replayed.</param>
public readonly record struct ExpenseOutcome(ExpenseVerdict Verdict, Guid ExpenseUid, string DocumentNumber)
{
    /// <summary>A refusal — a verdict only. The named factory keeps the invariant
    /// next to the record instead of restating it at every refusal site.</summary>
    public static ExpenseOutcome Refused(ExpenseVerdict verdict) => new(verdict, Guid.Empty, string.Empty);

    /// <summary>The overdrawn number when the verdict is <see cref="ExpenseVerdict.RefusedInsufficientCash"/>;
    /// always <see langword="null"/> otherwise — a type cannot forbid something.</summary>
    public Money? OverdrawnFrom { get; init; }

    /// <summary>The amount available when the verdict is <see cref="ExpenseVerdict.RefusedInsufficientCash"/>;
    /// always <see langword="null"/> otherwise.</summary>
    public Money? Available { get; init; }

    /// <summary>True when the expense was written.</summary>
    public bool Applied => Verdict == ExpenseVerdict.Applied;

    /// <summary>True when the expense exists — written now, or written on an earlier attempt.</summary>
    public bool Succeeded => Verdict is ExpenseVerdict.Applied or ExpenseVerdict.Replayed;
}
