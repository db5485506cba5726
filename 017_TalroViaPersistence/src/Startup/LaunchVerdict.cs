namespace TalroVia.Persistence.Startup;

/// <summary>How far launch got before it either continued or stopped.</summary>
public enum LaunchPhase
{
    LocateDatastore,
    AcquireLock,
    OpenDatastore,
    Migrate,
    UnlockMailbox,
    Claim,
    Complete,
}

/// <summary>
/// The reason a launch did not continue. Each is a stop, never a degraded start.
/// </summary>
public enum LaunchRefusal
{
    /// <summary>Another instance holds the data files.</summary>
    AlreadyRunning,

    /// <summary>The datastore file is missing or is not a readable database.</summary>
    DatastoreUnreadable,

    /// <summary>The schema is newer than this build knows how to read.</summary>
    SchemaAheadOfBuild,

    /// <summary>The device's hardware fingerprint no longer matches the claim.</summary>
    RunningElsewhere,

    /// <summary>The claim was bound to a different datastore file (restore or mixed backup).</summary>
    ForeignDatastore,

    /// <summary>No hardware identifier could be read, so the claim could not be kept meaningful.</summary>
    FingerprintUnavailable,

    /// <summary>The device-secret mailbox exists but cannot be unwrapped at open time.</summary>
    SecretUnavailable,

    /// <summary>The data root could not be written.</summary>
    StorageUnwritable,
}

/// <summary>What an operator is offered when launch fails.</summary>
public enum LaunchOffer
{
    RestoreFromBackup,
    OpenDataFolder,
    OpenRecoveryKit,
    WaitAndRetry,
    Quit,
}

/// <summary>
/// The result of attempting a launch: either the application continues or it does
/// not start. There is no third outcome and the application behind this verdict is
/// never constructed on the refusing paths.
/// </summary>
public sealed record LaunchVerdict(
    LaunchPhase Phase,
    LaunchRefusal? Refusal,
    LaunchOffer? Offer,
    string Diagnostic,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Refusal alone decides the outcome; Offer and Phase are not consulted, so a verdict built
    /// through the constructor with a null Refusal proceeds whatever else it carries.
    /// </summary>
    public bool Proceeded => Refusal is null;

    /// <summary>
    /// A proceeding verdict never carries a refusal or an offer, and its diagnostic defaults to
    /// empty rather than null, so callers can print it without a check.
    /// </summary>
    public static LaunchVerdict Proceed(LaunchPhase phase, TimeSpan elapsed, string diagnostic = "")
        => new(phase, null, null, diagnostic, elapsed);

    /// <summary>
    /// Every refusal must name an offer, so an operator who is stopped is always given something to
    /// do next, if only to quit.
    /// </summary>
    public static LaunchVerdict Refuse(
        LaunchPhase phase,
        LaunchRefusal refusal,
        LaunchOffer offer,
        string diagnostic,
        TimeSpan elapsed)
        => new(phase, refusal, offer, diagnostic, elapsed);
}
