namespace TalroVia.Application.Alerts;

/// <summary>How many alerts are open, and whether any of them is critical.</summary>
public readonly record struct AlertTallyReading(int Count, bool AnyCritical);
