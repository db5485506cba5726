namespace TalroVia.Presentation.Catalog;

/// <summary>A stored unit's two faces — its abbreviation and its name — and whether it counts whole pieces.</summary>
public readonly record struct PackUnitNames(string Abbreviation, string Name, bool Countable = false);
