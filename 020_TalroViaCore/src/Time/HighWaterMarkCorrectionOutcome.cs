namespace TalroVia.Core.Time;

/// <summary>
/// What <see cref="HighWaterMarkCorrection.Apply"/> did with a request to lower the mark.
/// </summary>
public enum HighWaterMarkCorrectionOutcome
{
    /// <summary>The mark was lowered and the correction journalled.</summary>
    Applied,

    /// <summary>No mark was established yet, so there was nothing to lower.</summary>
    NothingToCorrect,

    /// <summary>The proposed instant was not earlier than the current mark; raising goes through the hybrid clock.</summary>
    NotEarlierThanCurrentMark,

    /// <summary>The proposed instant lay before the plausibility floor.</summary>
    BeforePlausibilityFloor,

    /// <summary>The authoriser refused, or gave no answer.</summary>
    NotAuthorised,
}
