using System.Collections.Frozen;

namespace TalroVia.Core.Auditing;

/// <summary>
/// Lookups over the committed action catalogue.
/// </summary>
public static class AuditActions
{
    /// <summary>
    /// Built once from the enum's declared values, so membership costs one frozen-set lookup
    /// however many actions the catalogue grows to.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<AuditAction> Defined =
        Enum.GetValues<AuditAction>().ToFrozenSet();

    private static readonly System.Collections.Frozen.FrozenSet<AuditCategory> DefinedCategories =
        Enum.GetValues<AuditCategory>().ToFrozenSet();

    /// <summary>Every action the catalogue commits to.</summary>
    public static IReadOnlyCollection<AuditAction> All => Defined;

    /// <summary>Every category the catalogue commits to.</summary>
    public static IReadOnlyCollection<AuditCategory> AllCategories => DefinedCategories;

    /// <summary>
    /// The category an action sits in: its number divided by one hundred.
    /// </summary>
    /// <remarks>
    /// A range check proves a value is <em>some</em> category's number, and the
    /// question this is shaped around is whether it sits in <em>the right</em>
    /// category's range. Undefined actions are refused rather than guessed at:
    /// the <c>/100</c> of an undeclared action is not a classification.
    /// </remarks>
    public static AuditCategory CategoryOf(AuditAction action)
    {
        // A value cast from an arbitrary int still divides by one hundred, so only membership in
        // the declared set keeps a guessed category out of the log.
        if (!Defined.Contains(action))
        {
            throw new ArgumentOutOfRangeException(
                nameof(action),
                action,
                "The value is not a declared AuditAction. It cannot be written to the audit log, because its category could only be guessed.");
        }

        // Integer division truncates: action 1203 gives category 12, and anything from 1200 to
        // 1299 lands in that same category.
        return (AuditCategory)((int)action / 100);
    }
}
