#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// The rows of one dataset a caller asks for, by key.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record SharedRowRequest(
    SharedEntityKind Kind,
    IReadOnlyList<SharedEntityKey> Keys);

/// <summary>
/// The rows that came back.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record SharedRowPage(
    IReadOnlyList<SharedRow> Rows);
