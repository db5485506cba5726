/*
 * Declares setup enums: alert card kinds marked with the Reports edition feature, hardware flows
 * and connection routes, settings search match kinds, and reasons a start over is refused.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Setup;

[EditionFeature(Feature.Reports)]
public enum AlertCardKind
{
    Stock = 0,
    Money = 1,
    Backup = 2,
    Counter = 3,
}

public enum HardwareFlow
{
    None = 0,
    AddPrinter = 1,
    Printer = 2,
}

public enum HardwareRoute
{
    None = 0,
    Usb = 1,
    Bluetooth = 2,
    Network = 3,
    Windows = 4,
}

public enum SettingsMatchKind
{
    Label = 1,
    Synonym = 2,
    Explanation = 3,
}

public enum StartOverRefusal
{
    /// <summary>
    /// None is zero, so a default StartOverRefusal means no refusal.
    /// </summary>
    None = 0,
    OtherWindowsAccount = 1,
    FilesNotDeletable = 2,
    DatastoreInUse = 3,
    PairedClient = 4,
    ActivePeers = 5,
    ServerUnreachable = 6,
    NotAllowed = 7,
    SurveyFailed = 8,
    Locked = 9,
}
