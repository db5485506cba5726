namespace TalroVia.Presentation.Setup;

/// <summary>One recent import shown under the import landing: when it ran, what it counted, and who ran it.</summary>
public sealed record RecentImportRow(string When, string Counts, string Who);
