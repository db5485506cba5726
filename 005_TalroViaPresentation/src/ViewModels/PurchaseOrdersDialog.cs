namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// None of the three is left once someone stops the order -- a share never went out unless the owner confirmed the send,
/// and a close or a cancel always does; a close previously left a short delivery outstanding with no way back.
/// </remarks>
public enum PurchaseOrdersDialog { None = 0, Share = 1, Close = 2, Cancel = 3 }
