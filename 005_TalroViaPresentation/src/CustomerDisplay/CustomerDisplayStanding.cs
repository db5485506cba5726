namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>Where the customer display stands: off, on, or why it cannot show.</summary>
public enum CustomerDisplayStanding
{
    Off,
    On,
    NoScreen,
    OnMainDisplay,
    Unreachable,
}
