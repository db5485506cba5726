namespace TalroVia.Presentation.Setup;

/// <summary>
/// The front-shop affordance that offers the no-receipt cash channel: its title, its
/// detail line, and whether the offer is on.
/// </summary>
public sealed record NoReceiptOfferViewModel(string Title, string Detail, bool IsOn);
