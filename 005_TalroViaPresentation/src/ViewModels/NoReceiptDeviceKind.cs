namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// <c>ReceiptItems.Guide()</c> derives both a device's class and its name from this, so the no-receipt screen never
/// stores a second reading of either and two kinds of the same device saying different things cannot happen; changing
/// which kinds sit above the line changes this in both places at once.
/// </remarks>
public enum NoReceiptDeviceKind { SoldHere = 1, Unknown = 2 }
