namespace TalroVia.Application.Printing;

/// <summary>
/// What the printer does with the end of a job.
/// </summary>
public enum CutBehaviour
{
    /// <summary>The job is not followed by a cut - the next one is expected to supply it, or the printer has no cutter.</summary>
    None = 1,

    /// <summary>Partial cut. The default - a printed receipt should be separable, and on a mains-powered printer there is no reason to feed more paper than this needs.</summary>
    Partial = 2,

    /// <summary>Full cut.</summary>
    Full = 3,
}
