namespace TalroVia.Application.Printing;

/// <summary>Storage for reprint audit records. Read and written only by the application endpoints.</summary>
public interface IReprintLog
{
    /// <summary>How many records the document has. Computed on a write connection because the connection the caller already holds is allowed to be a read-only view of the database (<c>BrarivanSettings.NoUpdate</c>, which blocks writes through the shared database engine), whose data changes are destroyed when the connection is returned; reading the count through a fresh connection from the same pool would then see that database's last committed revision, where a second refusal decision could be made against a count it does not reflect.</summary>
    int CountFor(Guid documentUid);

    /// <summary>Records a reprint. Neither sale service exposes a plugin-visible repository, so this is called only through its unit of work, never directly.</summary>
    void Record(ReprintRecord record);

    /// <summary>Every copy of a document, latest first - the details view's history.</summary>
    IReadOnlyList<ReprintRecord> CopiesOf(Guid documentUid);
}
