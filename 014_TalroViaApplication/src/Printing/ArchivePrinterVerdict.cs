namespace TalroVia.Application.Printing;

/// <summary>What archiving a printer came to.</summary>
public enum ArchivePrinterVerdict
{
    /// <summary>No outcome.</summary>
    None = 0,

    /// <summary>Archived.</summary>
    Archived = 1,

    /// <summary>There was no such configuration, so there is nothing to archive.</summary>
    RefusedNotFound = 2,
}
