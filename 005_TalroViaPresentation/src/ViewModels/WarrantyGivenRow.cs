namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One kind of device and what it would be given, in the screen's own language.
/// </summary>
/// <param name="Device">"New device", "Used device", "Every device".</param>
/// <param name="Gets">"30 days" or "None".</param>
/// <param name="Asked">What the cover asks for, as shown on the row.</param>
public sealed record WarrantyGivenRow(string Device, string Gets, string Asked);
