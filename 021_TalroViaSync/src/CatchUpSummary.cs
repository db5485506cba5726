namespace TalroVia.Sync;

/// <summary>
/// What a catch-up run applied, counted as work rather than as time.
/// </summary>
/// <remarks>
/// The handover's size contract is stated in numbers of operations and
/// the tests assert it in those same numbers, so the client measures
/// the response chunk by chunk while it streams and reports a count at
/// the end. This record is that count. Carrying it out of
/// <see cref="CatchUpDriver"/> rather than logging it inside the
/// driver is deliberate.
/// </remarks>
public readonly record struct CatchUpSummary(
    int ChunksApplied,
    int OperationsApplied,
    int Conflicts)
{
    /// <summary>
    /// The count of a replica that had nothing the hub lacked and whose
    /// hub had nothing it lacked.
    /// </summary>
    public static CatchUpSummary Nothing => default;

    /// <summary>Whether anything a reader can see changed.</summary>
    public bool ChangedAnything => OperationsApplied > 0 || Conflicts > 0;
}
