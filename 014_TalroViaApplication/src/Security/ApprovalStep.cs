using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>Who does a step, the ceiling they may act up to, and who may approve beyond it.</summary>
[EditionFeature(Feature.MaximumRolesAndApprovals)]
public sealed record ApprovalStep(Role Doer, long Ceiling, IReadOnlyList<Role> Approvers);
