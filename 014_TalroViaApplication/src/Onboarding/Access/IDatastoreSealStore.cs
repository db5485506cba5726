/*
 * Reads the datastore seal, records a pending source, or seals it to a business.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IDatastoreSealStore
{
    DatastoreSeal Read();

    void RecordPending(DatastoreSealSource source, DateTimeOffset atUtc);

    DatastoreSealVerdict Seal(Guid businessId, DatastoreSealSource source, DateTimeOffset atUtc);
}
