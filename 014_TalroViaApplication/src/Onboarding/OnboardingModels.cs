namespace TalroVia.Application.Onboarding;

using TalroVia.Core.Numbering;

/// <summary>
/// Suggested first-branch defaults. The branch has a name and code, a location name, and a register with a name and
/// code.
/// </summary>
public sealed record OnboardingShop(string BranchName, string BranchCode, string LocationName, string RegisterName, string RegisterCode);

/// <summary>
/// The first document series. It defaults to a sales invoice series (<c>INV-000001</c>). The <c>ResetPeriod</c> is a
/// <see cref="NumberingResetPeriod"/> (default <c>Annually</c>).
/// </summary>
public sealed record OnboardingNumbering(string Prefix, string Suffix, int PaddedWidth, long StartingNumber, NumberingResetPeriod ResetPeriod)
{
    /// <summary>
    /// Six digits padded from 1 give INV-000001 for the first document, with no suffix. The count
    /// restarts each year under the Annually reset period.
    /// </summary>
    public static OnboardingNumbering Default { get; } = new("INV-", string.Empty, 6, 1, NumberingResetPeriod.Annually);
}
