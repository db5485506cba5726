namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Two ports, two orders and that was already the convention -- this one has been called void-first on Windows, and the
/// names read what the thing does, not a number somebody has to remember.
/// </remarks>
public enum SaleVoidKind { Voided = 1, Denied = 2, Declined = 3, Failed = 4 }
