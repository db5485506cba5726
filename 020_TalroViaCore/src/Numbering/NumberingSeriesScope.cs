namespace TalroVia.Core.Numbering;

/// <summary>
/// Where a numbering series counts: a whole branch, or one register of it. Numeration
/// is kept per branch-register pair, never per terminal.
/// </summary>
public sealed record NumberingSeriesScope
{
    private NumberingSeriesScope(string branchCode, string? registerCode)
    {
        BranchCode = branchCode;
        RegisterCode = registerCode;
    }

    /// <summary>The branch's code, as <c>{BR}</c> renders it.</summary>
    public string BranchCode { get; }

    /// <summary>The register's code, as <c>{RG}</c> renders it; <see langword="null"/> for a branch-wide series.</summary>
    public string? RegisterCode { get; }

    /// <summary>Whether the series counts for one register rather than the whole branch.</summary>
    public bool IsRegisterScoped => RegisterCode is not null;

    /// <summary>A series that counts for the whole branch.</summary>
    /// <exception cref="ArgumentException"><paramref name="branchCode"/> is null, empty or blank.</exception>
    public static NumberingSeriesScope ForBranch(string branchCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branchCode);
        return new NumberingSeriesScope(branchCode, null);
    }

    /// <summary>A series that counts for one register of the branch.</summary>
    /// <exception cref="ArgumentException">Either code is null, empty or blank.</exception>
    public static NumberingSeriesScope ForRegister(string branchCode, string registerCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branchCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(registerCode);
        return new NumberingSeriesScope(branchCode, registerCode);
    }
}
