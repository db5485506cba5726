namespace TalroVia.Application.PurchaseDocuments;

/// <summary>
/// What saving (or sharing) a purchase document's PDF came to: whether the file is on disk, its
/// name and folder for the message that names them, whether a messaging app was opened, and the
/// full path to open it by.
/// </summary>
public sealed record PurchaseDocumentFileResult(
    bool Saved,
    string FileName,
    string Folder,
    bool AppOpened,
    string Path);
