namespace TalroVia.Presentation.Catalog;

/// <summary>Reads the names of a pack unit from its code; null when the code is not known.</summary>
public delegate PackUnitNames? PackUnitNameSource(string unitCode);
