namespace TalroVia.Application.Printing;

/// <summary>One thing a receipt printer should do.
/// <para>
/// It carries its payload rather than pointing at a sale, so a queued job does not depend on the sale it came from.
/// </para>
/// </summary>
public sealed record PrintJob
{
    private readonly Guid uid;

    private readonly Guid documentUid;

    private readonly string businessNumber;

    private readonly PrintTargetKind target;

    private readonly string targetName;

    private readonly ReadOnlyMemory<byte> payload;

    /// <summary>
    /// A job starts out queued, so one built with only the constructor is ready to be written
    /// without setting State.
    /// </summary>
    private readonly PrintJobState state = PrintJobState.Queued;

    /// <summary>
    /// Starts at zero: a new job has not been written yet.
    /// </summary>
    private readonly int attempts;

    private readonly PrintFailureReason failureReason;

    /// <summary>
    /// Starts empty rather than null, so readers of FailureDetail need no null check before a job
    /// has failed.
    /// </summary>
    private readonly string failureDetail = string.Empty;

    /// <summary>Creates a queued job.</summary>
    /// <param name="uid">The job's own identity, not the sale's.</param>
    /// <param name="documentUid">The sale being printed.</param>
    /// <param name="businessNumber">The business the sale belongs to.</param>
    /// <param name="target">Which kind of printer will take the bytes.</param>
    /// <param name="targetName">The printer's name, where the target has one.</param>
    /// <param name="payload">The finished receipt, bytes and all. Never empty.</param>
    /// <exception cref="ArgumentException"><paramref name="payload"/> is empty: a job with nothing in it would come back as printed.</exception>
    public PrintJob(
        Guid uid,
        Guid documentUid,
        string businessNumber,
        PrintTargetKind target,
        string targetName,
        ReadOnlyMemory<byte> payload)
    {
        // Both strings must be non-null, though either may be empty; TargetName is empty where the
        // target has no name.
        ArgumentNullException.ThrowIfNull(businessNumber);
        ArgumentNullException.ThrowIfNull(targetName);

        // Only emptiness is checked here; the bytes are not looked into, so any non-empty payload
        // is accepted as it stands.
        if (payload.IsEmpty)
        {
            throw new ArgumentException(
                "A print job with no payload would report success having printed nothing, which is the one failure a cashier cannot see.",
                nameof(payload));
        }

        this.uid = uid;
        this.documentUid = documentUid;
        this.businessNumber = businessNumber;
        this.target = target;
        this.targetName = targetName;
        // The memory is kept as passed, so whoever owns the buffer behind it must not change it
        // while the job is queued.
        this.payload = payload;
    }

    /// <summary>The job's own identity.</summary>
    public Guid Uid => this.uid;

    /// <summary>The sale being printed.</summary>
    public Guid DocumentUid => this.documentUid;

    /// <summary>The business the sale belongs to.</summary>
    public string BusinessNumber => this.businessNumber;

    /// <summary>Which kind of printer will take the bytes.</summary>
    public PrintTargetKind Target => this.target;

    /// <summary>The printer's name, or empty where the target has none.</summary>
    public string TargetName => this.targetName;

    /// <summary>The receipt, ready to be written. Never empty.</summary>
    public ReadOnlyMemory<byte> Payload => this.payload;

    /// <summary>Where the job stands.</summary>
    public PrintJobState State
    {
        get => this.state;
        // State and the fields below can change only through a with-expression or an object
        // initializer, so a retry gives a new job and the queued one stays as it was.
        init => this.state = value;
    }

    /// <summary>How many times the job has been written so far.</summary>
    public int Attempts
    {
        get => this.attempts;
        // Nothing here stops a negative count or one that goes down between copies; whoever builds
        // the next copy keeps it counting up.
        init => this.attempts = value;
    }

    /// <summary>Why the last attempt failed.</summary>
    public PrintFailureReason FailureReason
    {
        get => this.failureReason;
        init => this.failureReason = value;
    }

    /// <summary>Details of the last failure.</summary>
    public string FailureDetail
    {
        get => this.failureDetail;
        // Unlike the constructor's strings this one is not checked for null.
        init => this.failureDetail = value;
    }
}
