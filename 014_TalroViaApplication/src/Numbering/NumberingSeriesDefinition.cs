using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// What a numbering series looks like before it is built -- the persisted
/// form, as a plain record the repository maps straight to
/// a row and the presentation layer straight to a request.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="TryBuild"/> is the single place a persisted row becomes a
/// <see cref="NumberingSeriesKey"/> and a <see cref="NumberingSeries"/>,
/// so every caller is held to exactly one definition of "a valid series".
/// </para>
/// <para>
/// A <see cref="RegisterUid"/> of <see cref="BranchScopedRegister"/> means
/// the series is scoped to the whole branch -- a certification series, a
/// branch-wide invoice.
/// </para>
/// </remarks>
public sealed record NumberingSeriesDefinition
{
    /// <summary>The value <see cref="RegisterUid"/> carries for a branch-scoped series.</summary>
    public static readonly Guid BranchScopedRegister = Guid.Empty;

    /// <summary>The identity of this series definition.</summary>
    public required Guid Uid { get; init; }

    /// <summary>The kind of document this series numbers.</summary>
    public required NumberedDocumentType DocumentType { get; init; }

    /// <summary>The branch this series belongs to.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The register this series is bound to, if any.</summary>
    public Guid? RegisterUid { get; init; }

    /// <summary>The branch's code as it appears in the series key.</summary>
    public required string BranchCode { get; init; }

    /// <summary>The register's code; empty for a branch-scoped series.</summary>
    public string RegisterCode { get; init; } = string.Empty;

    /// <summary>The template placed before the number.</summary>
    public string Prefix { get; init; } = string.Empty;

    /// <summary>The template placed after the number.</summary>
    public string Suffix { get; init; } = string.Empty;

    /// <summary>The width the number is padded to.</summary>
    public required int PaddedWidth { get; init; }

    /// <summary>The first number a period draws.</summary>
    public long StartingNumber { get; init; } = 1;

    /// <summary>The step between two consecutive numbers.</summary>
    public long Increment { get; init; } = 1;

    /// <summary>When the counter starts over.</summary>
    public required NumberingResetPeriod ResetPeriod { get; init; }

    /// <summary>The month a financial year starts, for a per-financial-year reset.</summary>
    public int? FinancialYearStartMonth { get; init; }

    /// <summary>The day a financial year starts, for a per-financial-year reset.</summary>
    public int? FinancialYearStartDay { get; init; }

    /// <summary>Whether this series may be numbered from.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Whether this series is scoped to a register rather than the branch.</summary>
    public bool IsRegisterScoped => RegisterUid is { } register && register != BranchScopedRegister;

    /// <summary>
    /// Builds the <see cref="NumberingSeries"/> this definition describes,
    /// or the fault saying why it cannot be built at all.
    /// </summary>
    public bool TryBuild(
        [NotNullWhen(true)] out NumberingSeries? series,
        out NumberingSeriesFault fault)
    {
        // Series is cleared first so every false return leaves it null, as NotNullWhen(true)
        // promises.
        series = null;

        // The key is checked first; later checks read key.Scope, so a bad scope must stop here.
        if (!TryBuildKey(out var key, out fault))
        {
            return false;
        }

        if (!NumberingTemplate.TryParse(Prefix, out var prefix))
        {
            fault = NumberingSeriesFault.MalformedPrefix;
            return false;
        }

        if (!NumberingTemplate.TryParse(Suffix, out var suffix))
        {
            fault = NumberingSeriesFault.MalformedSuffix;
            return false;
        }

        // A branch-scoped series has no register code to substitute, so a register token in either
        // template is refused even though both templates parsed.
        if (!key.Scope.IsRegisterScoped
            && (prefix.Uses(NumberingToken.RegisterCode) || suffix.Uses(NumberingToken.RegisterCode)))
        {
            fault = NumberingSeriesFault.RegisterTokenWithoutRegisterScope;
            return false;
        }

        // Nineteen is the digit count of long.MaxValue, so no padded width can exceed what the
        // counter can reach.
        if (PaddedWidth is < 1 or > 19)
        {
            fault = NumberingSeriesFault.PaddedWidthOutOfRange;
            return false;
        }

        // Zero is accepted as a start; only negative numbers are refused.
        if (StartingNumber < 0)
        {
            fault = NumberingSeriesFault.StartingNumberNegative;
            return false;
        }

        // An increment of at least 1 keeps numbers strictly rising, so a period can never draw the
        // same number twice.
        if (Increment < 1)
        {
            fault = NumberingSeriesFault.IncrementTooSmall;
            return false;
        }

        // The reset rule is checked last among the field rules, so an earlier fault is what the
        // operator sees when several apply.
        if (!TryBuildResetRule(out var resetRule, out fault))
        {
            return false;
        }

        try
        {
            // The checks above do not cover every combination, so Create may still throw
            // ArgumentException, and that is caught below.
            series = NumberingSeries.Create(
                key, prefix, suffix, PaddedWidth, StartingNumber, Increment, resetRule);
        }
        catch (ArgumentException)
        {
            // The series refused a combination the checks above let through;
            // it goes to the operator as a fault rather than an exception.
            fault = NumberingSeriesFault.ResetPeriodIndistinguishable;
            return false;
        }

        fault = NumberingSeriesFault.None;
        return true;
    }

    /// <summary>
    /// Builds only the <see cref="NumberingSeriesKey"/> this definition
    /// describes, or the fault saying why it cannot be built.
    /// </summary>
    public bool TryBuildKey(
        [NotNullWhen(true)] out NumberingSeriesKey? key,
        out NumberingSeriesFault fault)
    {
        // Validate the document type before any enum-keyed behaviour is
        // asked of it: the definition must refuse from the caller's edge,
        // not crash one layer deeper.
        if (!Enum.IsDefined(DocumentType))
        {
            key = null;
            fault = NumberingSeriesFault.UnknownDocumentType;
            return false;
        }

        if (string.IsNullOrWhiteSpace(BranchCode))
        {
            key = null;
            fault = NumberingSeriesFault.BranchCodeMissing;
            return false;
        }

        // Register scope and a register code must agree: a register uid with an empty code, or a
        // code with no register uid, is refused either way.
        if (IsRegisterScoped == string.IsNullOrEmpty(RegisterCode))
        {
            key = null;
            fault = NumberingSeriesFault.RegisterScopeInconsistent;
            return false;
        }

        // RegisterCode is non-empty on this path because the check above refused a register-scoped
        // definition with an empty code.
        var scope = IsRegisterScoped
            ? NumberingSeriesScope.ForRegister(BranchCode, RegisterCode!)
            : NumberingSeriesScope.ForBranch(BranchCode);

        key = NumberingSeriesKey.For(DocumentType, scope);
        fault = NumberingSeriesFault.None;
        return true;
    }

    private bool TryBuildResetRule(
        [NotNullWhen(true)] out NumberingResetRule? rule,
        out NumberingSeriesFault fault)
    {
        // Validate the reset period before the switch below: an out-of-range
        // value is refused as a fault rather than falling through to a default.
        if (!Enum.IsDefined(ResetPeriod))
        {
            rule = null;
            fault = NumberingSeriesFault.ResetPeriodIndistinguishable;
            return false;
        }

        // A financial-year start belongs only to a per-financial-year rule;
        // any other period carrying one is inconsistent.
        if (ResetPeriod != NumberingResetPeriod.PerFinancialYear
            && (FinancialYearStartMonth is not null || FinancialYearStartDay is not null))
        {
            rule = null;
            fault = NumberingSeriesFault.FinancialYearStartInvalid;
            return false;
        }

        switch (ResetPeriod)
        {
            // Both month and day must be present; the range check on them is left to
            // PerFinancialYear itself.
            case NumberingResetPeriod.PerFinancialYear
                when FinancialYearStartMonth is { } month && FinancialYearStartDay is { } day:
                try
                {
                    rule = NumberingResetRule.PerFinancialYear(month, day);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // A month or day the calendar does not have goes to the
                    // operator as an answer, never an exception reaching the
                    // presentation layer raw.
                    fault = NumberingSeriesFault.FinancialYearStartInvalid;
                    rule = null;
                    return false;
                }

                break;

            // Reached only when the per-financial-year period lacks a month or a day.
            case NumberingResetPeriod.PerFinancialYear:
                fault = NumberingSeriesFault.FinancialYearStartInvalid;
                rule = null;
                return false;

            default:
                // Only Never, Daily, Monthly and the annual period remain here, so the discard arm
                // maps to Annually.
                rule = ResetPeriod switch
                {
                    NumberingResetPeriod.Never => NumberingResetRule.Never,
                    NumberingResetPeriod.Daily => NumberingResetRule.Daily,
                    NumberingResetPeriod.Monthly => NumberingResetRule.Monthly,
                    _ => NumberingResetRule.Annually,
                };
                break;
        }

        fault = NumberingSeriesFault.None;
        return true;
    }
}
