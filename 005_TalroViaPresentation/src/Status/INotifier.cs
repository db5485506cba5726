namespace TalroVia.Presentation.Status;

/// <summary>
/// The three text methods match the StatusAlertSeverity levels; Raise takes a complete alert.
/// </summary>
public interface INotifier
{
    void Info(string text);

    void Warning(string text);

    void Danger(string text);

    void Raise(StatusAlert alert);
}

/// <summary>
/// Severity rises with the value, from Info (0) to Danger (2).
/// </summary>
public enum StatusAlertSeverity
{
    Info = 0,
    Warning = 1,
    Danger = 2,

    /// <summary>The other name callers use for <see cref="Info"/>; it shares its value.</summary>
    Information = Info,
}

public enum StatusChipTone
{
    Neutral = 0,
    Good = 1,
    Working = 2,
    Warning = 3,
    Problem = 4,
}

/// <summary>
/// Unknown is 0, so a default value means the state has not been determined.
/// </summary>
public enum StatusState
{
    Unknown = 0,
    Ok = 1,
    Degraded = 2,
    Failed = 3,
}
