using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>The import command, asking for a count sheet read back from its printed form.</summary>
[EditionFeature(Feature.Inventory)]
public sealed record CountImportRequest(
    Guid CountUid,
    string Text);
