namespace TalroVia.Application.Reporting;

/// <summary>The answer of a dashboard layout save — the screen's one sentence.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum DashboardLayoutSaveVerdict
{
    /// <summary>Saved — the new arrangement is the one drawn.</summary>
    Saved = 1,

    /// <summary>The arrangement read back is the arrangement offered; nothing written.</summary>
    NoChange = 2,

    /// <summary>View Reports permission is not held.</summary>
    PermissionDenied = 3,

    /// <summary>No signed-in user to hold a dashboard.</summary>
    NoUser = 4,

    /// <summary>The store turned the offer away (a tile no dashboard can pin).</summary>
    Refused = 5,

    /// <summary>The screen's name for <see cref="NoChange"/>.</summary>
    Unchanged = NoChange,
}
