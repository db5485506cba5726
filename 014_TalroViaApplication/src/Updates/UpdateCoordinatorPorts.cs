using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using System;

namespace TalroVia.Application.Updates;

/// <summary>
/// The collaborators the update coordinator is composed from, gathered under names. Every member
/// is an application port or a plain value; the host binds the concrete adapters.
/// </summary>
public sealed record UpdateCoordinatorPorts
{
    /// <summary>
    /// Asked by the coordinator's checks; each result is compared against InstalledVersion.
    /// </summary>
    public required IUpdateCheck Updates { get; init; }

    /// <summary>
    /// Where the register's update preferences are kept between runs.
    /// </summary>
    public required IUpdatePreferenceStore Preferences { get; init; }

    /// <summary>
    /// Where update notes are kept.
    /// </summary>
    public required IUpdateNoteStore Notes { get; init; }

    /// <summary>
    /// The backup the coordinator draws on around an install.
    /// </summary>
    public required IUpdateBackup Backup { get; init; }

    /// <summary>
    /// The folder installers are placed in, bound by the host like every other port.
    /// </summary>
    public required IUpdateInstallerFolder Installers { get; init; }

    public required IUpdateReportChecks ReportChecks { get; init; }

    /// <summary>
    /// Covers restarting the application, the restart handling the coordinator is built with.
    /// </summary>
    public required IUpdateAppLifetime Lifetime { get; init; }

    /// <summary>Who is on the register, for the installation record.</summary>
    public required IActorSource Actors { get; init; }

    /// <summary>Whether the current signed-on user holds the permission to install updates.</summary>
    public required Func<bool> HoldsInstallPermission { get; init; }

    /// <summary>The scheduler the coordinator runs its background work on.</summary>
    public required IScheduler Scheduler { get; init; }

    /// <summary>
    /// Receives the installation record, whose actor comes from Actors.
    /// </summary>
    public required IAuditWriter Audit { get; init; }

    /// <summary>This branch.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The register this screen is running on — null when none is known.</summary>
    public required Func<Guid?> RegisterUid { get; init; }

    /// <summary>Whether a sale currently sits on the register.</summary>
    public required Func<bool> SaleIsOnScreen { get; init; }

    /// <summary>Whether an open till session currently sits on the register.</summary>
    public required Func<bool> TillSessionIsOpen { get; init; }

    /// <summary>The version this build carries — the installed side of every check.</summary>
    public required string InstalledVersion { get; init; }
}
