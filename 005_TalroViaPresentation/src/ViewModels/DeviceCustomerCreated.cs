using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A customer created for a device screen.</summary>
[EditionFeature(Feature.Pos)]
public sealed record DeviceCustomerCreated(Guid CustomerUid, string Name);

/// <summary>A customer edited for a device screen.</summary>
[EditionFeature(Feature.Pos)]
public sealed record DeviceCustomerEdited(Guid CustomerUid, string Name);
