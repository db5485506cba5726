namespace TalroVia.Core.Time;

/// <summary>
/// An <see cref="IClockCorrectionAuthoriser"/>'s answer: a grant names the audit entry that
/// authorised the correction, a denial names nothing.
/// </summary>
public sealed record ClockCorrectionAuthorisation
{
    private ClockCorrectionAuthorisation(bool isGranted, Guid auditUid)
    {
        IsGranted = isGranted;
        AuditUid = auditUid;
    }

    /// <summary>The refusal.</summary>
    public static ClockCorrectionAuthorisation Denied { get; } = new(false, Guid.Empty);

    /// <summary>Whether the correction may go ahead.</summary>
    public bool IsGranted { get; }

    /// <summary>The UID of the audit entry that authorised the correction; <see cref="Guid.Empty"/> for a denial.</summary>
    public Guid AuditUid { get; }

    /// <summary>A grant recorded by the audit entry <paramref name="auditUid"/>.</summary>
    public static ClockCorrectionAuthorisation Granted(Guid auditUid) => new(true, auditUid);
}
