namespace TalroVia.Presentation.Help;

/// <summary>The values Help → About phrases, gathered from application services.</summary>
public sealed record AboutFacts(
  string Version,
  string Build,
  string DataLocation,
  string DeviceIdentifier,
  string LicenceState);
