using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Startup;

/// <summary>What the installer left behind, in the three ways Settings shows.</summary>
/// <remarks>
/// <para>A record either exists or it does not: the installer publishes it in the one step that turns it on.
/// Absence and malformation render the same way, because "the files are there but nothing finished" is exactly what a broken record means, and a customer relaying one would otherwise see two different problems for one state.</para>
/// <para>No "last run" date is stored or shown, and none is to be added casually: the request contract re-executes the installer on every servicing, so such a field would advance without any install having happened.</para>
/// </remarks>
/// <param name="Edition">
/// Which build wrote the record. Optional because a record written before editions existed has no value; the renderer then
/// names the edition by what it <i>is</i> and says nothing about what it was, rather than borrowing the running build's answer.
/// </param>
public sealed record InstallationRecord(
    InstallerMarkerState State,
    InstallerInstallMode Mode,
    InstallerFirewallOutcome Firewall,
    InstallerWriteCache WriteCache,
    string DataFolder,
    string Detail,
    ProductEdition? Edition = null);
