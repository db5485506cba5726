namespace TalroVia.Presentation.ViewModels;

/// <summary>Whether an order correction could start repairing a saved customer return.</summary>
/// <remarks>
/// Declined is expected. Denied and CartNotEmpty are target-specific: someone else may be permitted, and another sale may
/// soon be free. Failed means the request should be tried again instead of treated as a refusal.
/// </remarks>
public enum ReturnCorrectionStartKind { Opened = 1, Denied = 2, CartNotEmpty = 3, Declined = 4, Failed = 5 }
