using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

// One shared change row: its kind, its key, a content hash and the payload itself.
[EditionFeature(Feature.Replication)]
public sealed record SharedRow(SharedEntityKind Kind, SharedEntityKey Key, long ContentHash, byte[] Payload);

// One shared manifest entry: a row's kind, key and content hash, without its payload.
[EditionFeature(Feature.Replication)]
public readonly record struct SharedManifestEntry(SharedEntityKind Kind, SharedEntityKey Key, long ContentHash);
