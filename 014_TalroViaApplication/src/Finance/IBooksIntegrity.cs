namespace TalroVia.Application.Finance;

/// <summary>
/// Runs the books check and reports what it found.
/// </summary>
public interface IBooksIntegrity
{
    /// <summary>
    /// The trigger records why the check ran.
    /// </summary>
    BooksIntegrityReport Run(BooksCheckTrigger trigger);
}
