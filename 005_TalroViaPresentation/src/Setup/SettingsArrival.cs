namespace TalroVia.Presentation.Setup;

/// <summary>
/// Where a settings page should land once it is on screen.
/// </summary>
/// <param name="TabKey">The tab to be on, <see langword="null"/> for whichever tab it keeps.</param>
/// <param name="RowId">The one setting to focus, <see langword="null"/> for a plain open.</param>
public sealed record SettingsArrival(string? TabKey, string? RowId);
