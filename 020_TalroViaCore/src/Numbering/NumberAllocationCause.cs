namespace TalroVia.Core.Numbering;

/// <summary>
/// Why an allocated number reads what it does, kept for the audit trail and for the
/// continuity report, which reads a series opening or a rollover as a verified head.
/// </summary>
public enum NumberAllocationCause
{
    /// <summary>No counter existed: the series opened at its starting number.</summary>
    SeriesOpened = 1,

    /// <summary>The counter's period is the occasion's: the counter advanced.</summary>
    PeriodContinued = 2,

    /// <summary>The reset rule changed since the counter was written: the counter advanced under the new period.</summary>
    ResetRuleReconfigured = 3,

    /// <summary>A later period began under the same rule: the series restarted at its starting number.</summary>
    PeriodRolledOver = 4,

    /// <summary>The effective time fell before the counter's period: the counter advanced and kept its own period.</summary>
    EffectiveTimeRegressed = 5,

    /// <summary>No usable series is configured for the document type, so nothing was allocated.</summary>
    DocumentTypeNotConfigured = 6,
}
