namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What one edition-notice check sends: the edition the notice is acting on, the app
/// version, and the two device signals (<see cref="SoftFingerprint"/>/<see cref="MachineSignals"/>).
/// </summary>
public sealed record EditionNoticeRequest(
    Core.Editions.ProductEdition Edition,
    string AppVersion,
    SoftFingerprint SoftFingerprint,
    MachineSignalHashes MachineSignals);
