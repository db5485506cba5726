namespace TalroVia.Application.Printing;

/// <summary>What a reprint attempt came to, as the application endpoint answers.</summary>
public enum ReprintVerdict
{
    /// <summary>Reprinted now - copy already queued at the head of its printer's order.</summary>
    Reprinted = 1,

    /// <summary>The operator lacks the document's read permission, so no existence of it is disclosed.</summary>
    PermissionDenied = 2,

    /// <summary>The document's permitted copies are spent and the attempt carried no authorisation.</summary>
    ExcessAuthorisationRequired = 3,
}
