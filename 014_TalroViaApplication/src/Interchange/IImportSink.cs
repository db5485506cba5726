/*
 * Checks whether a keyed row of a data class exists, validates a row's fields to a string, and
 * creates the row for a user actor.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>Checks and creates imported rows.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IImportSink
{
    bool Exists(DataClass dataClass, string key);

    string Validate(DataClass dataClass, IReadOnlyList<string> fields);

    Task<string> CreateAsync(UserActor actor, DataClass dataClass, IReadOnlyList<string> fields, CancellationToken cancellationToken = default);
}
