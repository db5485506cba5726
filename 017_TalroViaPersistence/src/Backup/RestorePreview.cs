namespace TalroVia.Persistence.Backup;

/// <summary>
/// what a moment's look can say, before anything runs: whether the artifact opens as holding what the chain expects - and, when it can,
/// the two sides of the tally, live and in the artifact.
/// </summary>
public readonly record struct RestorePreview(
    bool Readable,
    string Detail,
    long LiveSales,
    long ArtifactSales,
    long LiveProducts,
    long ArtifactProducts,
    DateOnly? ArtifactTakenOn,
    DateOnly? NewestLostDay)
{
    /// <summary>the sales the artifact lacks that live has; zero when the artifact holds as many or more.</summary>
    public long SalesLost => Math.Max(0, LiveSales - ArtifactSales);

    /// <summary>Whether choosing it would lose sales or products the live file has.</summary>
    public bool LosesAnything => LiveSales > ArtifactSales || LiveProducts > ArtifactProducts;
}
