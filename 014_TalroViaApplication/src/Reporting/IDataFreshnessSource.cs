namespace TalroVia.Application.Reporting;

/// <summary>
/// The one place the reports screen learns whether a remote computer sent anything in since this one was
/// opened. Read only: the host's implementation owns the query and maps it into
/// Application-owned words.
/// </summary>
#pragma warning disable CA1040
public interface IDataFreshnessSource
{
    /// <summary>
    /// Answers for this computer since it was opened; the host owns the query.
    /// </summary>
    DataFreshness Read();
}
#pragma warning restore CA1040
