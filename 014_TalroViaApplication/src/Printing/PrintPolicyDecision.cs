using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Printing;

/// <summary>
/// Parses the print policies sync delivers and decides whether a sale's slip goes straight to
/// paper (a shop that set a policy to <c>never</c> must keep its slips
/// at the counter).
///
/// <para>
/// Pure and free of hosting concerns, so the policy words can be pinned by a unit test.
/// </para>
/// </summary>
public static class PrintPolicyDecision
{
    /// <summary>
    /// These words are compared with ordinal, case-sensitive equality in Parse, so "Never" or
    /// "NEVER" from sync is refused rather than matched; changing a spelling here changes what
    /// stored policies parse to.
    /// </summary>
    public const string AlwaysToken = "always";
    public const string AskToken = "ask";
    public const string NeverToken = "never";
    /// <summary>
    /// The underscore is part of the wire word; "above-value" or "abovevalue" would throw in Parse.
    /// </summary>
    public const string AboveValueToken = "above_value";

    /// <summary>The wire words a policy arrives as.</summary>
    public static IReadOnlyList<string> Tokens { get; } = [AlwaysToken, AskToken, NeverToken, AboveValueToken];

    /// <summary>
    /// Throws for a word this build does not declare, rather than defaulting to <see cref="PrintPolicy.Always"/>:
    /// defaulting would make a shop that had configured <c>never</c> start printing after an upgrade,
    /// which is precisely what must not happen.
    /// </summary>
    public static PrintPolicy Parse(string token) => token switch
    {
        AlwaysToken => PrintPolicy.Always,
        AskToken => PrintPolicy.Ask,
        NeverToken => PrintPolicy.Never,
        AboveValueToken => PrintPolicy.AboveValue,
        _ => throw new ArgumentException(
            $"'{token}' is not a print policy this build declares. It is refused rather than defaulted, because defaulting would make a shop that configured 'never' start printing after an upgrade (CFG-SET-005).",
            nameof(token)),
    };

    /// <summary>
    /// Whether a sale with this total prints without anyone asking. <see cref="PrintPolicy.Ask"/> and
    /// <see cref="PrintPolicy.Never"/> both answer false.
    ///
    /// <para>
    /// A threshold policy is strict: a sale <i>equal</i> to the threshold does not print.
    /// </para>
    /// </summary>
    public static bool PrintsAutomatically(
        PrintPolicy policy,
        Money total,
        Money threshold) => policy switch
    {
        PrintPolicy.Always => true,
        PrintPolicy.Never => false,
        PrintPolicy.Ask => false,
        PrintPolicy.AboveValue => total > threshold,
        _ => true,
    };
}
