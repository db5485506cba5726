using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One row of the operator sign-in log, with the operator's name already resolved.
/// </summary>
[EditionFeature(Feature.Viewers)]
public readonly record struct SignInRow(DateTimeOffset At, Guid UserUid, string Name,
	Guid? RegisterUid, string ComputerName, SignInEvent Event);

/// <summary>The five per-kind tallies the security viewer's headline shows.</summary>
[EditionFeature(Feature.Viewers)]
public readonly record struct SignInCounts(int SignIns, int WrongPins, int LockedOut, int ScreenLocks, int Events);

/// <summary>The granted and refused approval tallies, with the approver who granted the most and how many.</summary>
[EditionFeature(Feature.Viewers)]
public readonly record struct ApprovalCounts(int Granted, int Refused, string TopApproverName, int TopApproverCount);
