using System;

namespace TalroVia.Presentation.Help;

/// <summary>
/// One backup device's standing: when it was last verified, if ever.
/// </summary>
public sealed record BackupStanding(DateTimeOffset? LastVerifiedUtc);
