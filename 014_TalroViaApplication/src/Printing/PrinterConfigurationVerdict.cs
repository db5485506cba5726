namespace TalroVia.Application.Printing;

/// <summary>What a printer configuration request came to.</summary>
public enum PrinterConfigurationVerdict
{
    /// <summary>Nothing was asked for - a command with no operation ran to accept the request and guessed later.</summary>
    None = 0,

    /// <summary>Saved. The saved value is the one to show - every selected answer is trimmed, capitalised, and clamped to its
    /// documented range before it is written, so what was asked for and what was stored can differ, quietly.</summary>
    Saved = 1,

    /// <summary>The name is blank or longer than the field can hold.</summary>
    RefusedNameMissing = 2,

    /// <summary>
    /// Written when a selection was made on a program revision that offers a choice it does not, and every saved selection
    /// screen including a printer configuration's has moved to a command supplying the choices so the two can never meet.
    /// Kept so a request once written still names the decision it would have been refused for, and kept explicit for the same
    /// reason as <c>RefusedDrawerPortOutOfRange</c>.
    /// </summary>
    RefusedEndpointInvalid = 3,

    /// <summary>The columns per line are outside the printable range.</summary>
    RefusedColumnsOutOfRange = 4,

    /// <summary>The resolution is outside the printable range.</summary>
    RefusedResolutionOutOfRange = 5,

    /// <summary>The drawer is attached to a printer shared over the network. A drawer can only ever sit behind one printer, and a shared one is ambiguous - its data is the same either way, and which printer the drawer was actually cabled to is exactly what nobody can tell. Refused outright so a drawer that never opens is caught at save rather than on the first cash sale of the day.</summary>
    RefusedSharedPrinterWithDrawer = 6,

    /// <summary>Another printer on this device already answers to that name. Two answer to a name exactly when the feeds were measured through different ones, and that is one of the registry's number pairs arriving against a page of the other printer's margins.</summary>
    RefusedNameTaken = 7,

    /// <summary>The feed past the cut is outside the printable range.</summary>
    RefusedFeedLinesOutOfRange = 8,

    /// <summary>The drawer's kick pulse is outside the printable range - a pulse the drawer ignores, or one that holds a solenoid open while the printer waits out its timeout on the next job.</summary>
    RefusedDrawerPulseOutOfRange = 9,
}
