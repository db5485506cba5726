/*
 * Decides whether a return void plan may go ahead by running the rule checks on a read connection.
 * A null result means every check passed; a refusal raised by the checks comes back as a
 * ReturnVoidRefusal value instead of an exception.
 */
using TalroVia.Application.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;

namespace TalroVia.Persistence.Stores;

public sealed class SqliteReturnVoidSource : IReturnVoidSource
{
    private readonly DatastoreWriter writer;

    public SqliteReturnVoidSource(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public ReturnVoidRefusal? Check(ReturnVoidPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return writer.Read(connection =>
        {
            try
            {
                ReturnVoidRuleChecks.Verify(connection, plan);
                return (ReturnVoidRefusal?)null;
            }
            catch (ReturnVoidRefusedException refused)
            {
                // Only ReturnVoidRefusedException is converted here; any other failure from the
                // checks still propagates to the caller.
                return new ReturnVoidRefusal(refused.Verdict, refused.Detail, refused.Available);
            }
        });
    }
}
