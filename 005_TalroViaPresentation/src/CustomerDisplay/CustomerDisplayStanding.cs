namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>Where the customer display stands: off, on, watching for its screen, or why it cannot show.</summary>
public enum CustomerDisplayStanding
{
    Off,
    On,
    Watching,
    NoScreen,
    OnMainDisplay,
    Unreachable,
    CustomerScreenMissing,
    CustomerScreenOnMainScreen,
    CustomerPoleMissing,
}
