namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>The customer display's size class, chosen from the screen it shows on.</summary>
public enum CustomerDisplayTier
{
    Small,
    Medium,
    Large,
}
