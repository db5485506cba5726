/*
 * Checks one document's ordered table specs against ReplicationCatalog and throws
 * InvalidOperationException on the first failing entry. Entries are checked in list order, and
 * within each entry the checks run in a fixed order, so the first problem found decides the
 * message. The checks are: a repeated table, a name the catalog does not classify, a class that
 * differs from the catalog, a class other than A or B, and a default Travel. An empty list passes
 * without throwing.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Checks a document's spec list against the replication register: no table twice, every
/// table classified there the same way, only class A or B tables, and none that travels nowhere.
/// </summary>
[EditionFeature(Feature.DataReplication)]
internal static class DocumentTableRegistration
{
    public static void Validate(string label, IReadOnlyList<SaleDocumentTable> entries)
    {
        // Duplicates are detected by the DocumentTable value, not by Name; Add returns false on
        // the second occurrence.
        var seen = new HashSet<DocumentTable>();
        foreach (var entry in entries)
        {
            if (!seen.Add(entry.Table))
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The {label} document register holds {entry.Table} twice, so one of the two would be silently unreachable."));
            }

            // The catalog is looked up by the spec's Name string, so the enum value plays no part
            // from here on.
            var registered = ReplicationCatalog.For(entry.Name);
            if (registered == null)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The {label} document carries '{entry.Name}', which no ReplicationCatalog entry classifies (ADR-0075, SYN-LAN-019)."));
            }

            if (registered.Class != entry.Class)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The {label} document calls '{entry.Name}' class {entry.Class} and the replication register calls it {registered.Class}. Two answers to how one table travels is how a product acquires a defect nobody can locate."));
            }

            // This runs after the equality check, so a class C entry also registered as C in the
            // catalog gets past the previous check and is rejected here.
            if (entry.Class is not (ReplicationClass.A or ReplicationClass.B))
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"'{entry.Name}' is class {entry.Class}, and only an origin-owned document (A) or a signed-delta ledger (B) may travel inside a document (ADR-0075)."));
            }

            // The default value of Travel is treated as travelling nowhere.
            if (registered.Travel == default)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"'{entry.Name}' is registered as travelling nowhere, and the {label} document carries it."));
            }
        }
    }
}
