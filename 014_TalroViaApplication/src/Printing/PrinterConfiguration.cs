namespace TalroVia.Application.Printing;

/// <summary>A printer as the pool sees it.</summary>
public sealed record PrinterConfiguration(
    Guid Uid,
    int DeviceOrdinal,
    string Name,
    PrintTargetKind Target,
    string Endpoint,
    PrinterProfile Profile,
    bool IsDefault,
    bool IsActive);
