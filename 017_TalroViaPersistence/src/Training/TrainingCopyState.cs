namespace TalroVia.Persistence.Training;

/// <summary>
/// What the protected training area inside a live data folder holds: whether the sandbox is
/// there, whether its datastore still opens, and when it was last written.
/// </summary>
/// <param name="Present">The training folder exists.</param>
/// <param name="Readable">Its datastore exists and opens.</param>
/// <param name="LastWrittenUtc">When its datastore was last written, or <c>null</c> when there is none.</param>
public sealed record TrainingCopyState(bool Present, bool Readable, DateTimeOffset? LastWrittenUtc)
{
    /// <summary>No training folder at all.</summary>
    public static TrainingCopyState None { get; } = new(false, false, null);

    /// <summary>Whether there is a sandbox to resume: present and still opening.</summary>
    public bool CanResume => Present && Readable;
}
