namespace TalroVia.Presentation.Help;

/// <summary>
/// The measurement rows Help → About shows beside its plain facts. They are the opened
/// data's size and its three countable populations. A value that could not be measured
/// is null.
/// </summary>
public sealed record AboutMeasurements(
  long? DatabaseSizeBytes,
  long? Products,
  long? Customers,
  long? Sales,
  BackupStanding? Backup = null);
