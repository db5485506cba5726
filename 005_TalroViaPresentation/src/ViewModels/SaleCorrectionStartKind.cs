namespace TalroVia.Presentation.ViewModels;

/// <summary>Whether a correction request could start examining a saved sale.</summary>
/// <remarks>
/// Declined is not unexpected. Denied and CartNotEmpty are retryable without changing
/// their meaning: another person may be permitted, or another on-hold sale may soon be free.
/// </remarks>
public enum SaleCorrectionStartKind { Opened = 1, Denied = 2, CartNotEmpty = 3, Declined = 4, Failed = 5 }
