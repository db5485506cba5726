namespace TalroVia.Presentation.Setup;

/// <summary>One save pass's outcome — how many rows stayed, and which refusal the page's tile reads.</summary>
public readonly record struct SettingsSaveResult(
    int Applied,
    int Refused,
    bool NotPermitted = false,
    bool LicenceLocked = false)
{
    /// <summary>
    /// No refusals, so both refusal flags stay false.
    /// </summary>
    public static SettingsSaveResult AllApplied(int applied) => new(applied, 0);

    public bool AnyRefused => Refused > 0;
}
