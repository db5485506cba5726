using Avalonia.Threading;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>the library services a picker is given: whether the feature is offered, unit resolution,
/// making a library product, refreshing, and reading the packs of catalog items.</summary>
[EditionFeature(Feature.Library)]
public sealed record LibraryPickingServices(
    Func<bool> Offered,
    Func<string, ResolvedLibraryUnit> ResolveUnit,
    Func<MakeLibraryProductRequest, CancellationToken, Task<LibraryCall<MakeLibraryProductOutcome>>> Make,
    Action Refresh,
    // reads the packs of several items in one call, keyed by item id.
    Func<IReadOnlyList<Guid>, Task<IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>>>>? ReadPacks = null);

/// <summary>
/// the result of ResolveUnit for one unit name, carrying its base unit, its own unit and an
/// abbreviation. Name may be left out and then stays empty, so callers must not count on it being
/// set.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed record ResolvedLibraryUnit(Unit Base, Unit Own, string Abbreviation, string Name = "");
