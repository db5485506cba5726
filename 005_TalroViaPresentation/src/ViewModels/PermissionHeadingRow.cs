using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A division heading in <see cref="PermissionListRows"/>.</summary>
/// <param name="Name">The division's name.</param>
/// <param name="Count">How many of the user's labels the division holds — already
/// counted, so the view doesn't have to count.</param>
[EditionFeature(Feature.UserPermissionTree)]
public sealed record PermissionHeadingRow(string Name, string Count);
