using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A role to pick: its identity and the name behind it.</summary>
[EditionFeature(Feature.StaffLogin)]
public sealed record StaffRoleChoice(Guid Uid, string Name);
