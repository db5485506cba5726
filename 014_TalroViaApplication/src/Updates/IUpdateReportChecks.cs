/*
 * Runs the update report's checks; each returns a row state, and only the data file check is
 * asynchronous.
 */
namespace TalroVia.Application.Updates;

public interface IUpdateReportChecks
{
    UpdateCheckStatus Migrations();
    UpdateCheckStatus Books();
    UpdateCheckStatus Backup(string backupPath);
    Task<UpdateCheckStatus> DataFileAsync(CancellationToken cancellationToken);
}
