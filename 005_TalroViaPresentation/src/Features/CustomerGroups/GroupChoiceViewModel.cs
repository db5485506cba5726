using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>One choice in a picker, one group or none.</summary>
/// <param name="GroupUid">The chosen group's unique key, absent for no group.</param>
/// <param name="Title">What names the choice.</param>
/// <param name="Line">The line under the title, or empty.</param>
[EditionFeature(Feature.GroupOffers)]
public sealed record GroupChoiceViewModel(Guid? GroupUid, string Title, string Line);
