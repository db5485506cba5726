namespace TalroVia.Application.Printing;

/// <summary>
/// The record every print hands back: what printed, where it printed, and what could not be printed
/// honestly (for example emoji on a receipt printer's Thai code page).
/// </summary>
public readonly record struct PrintTicket(
    Guid JobUid,
    PrintTargetKind Target,
    string TargetName,
    int UnrepresentableCharacters,
    bool DrawerKicked,
    string FileName = "");
