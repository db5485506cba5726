/*
 * Defines the replication vocabulary: sync directions, refusal and incident reasons, settlement
 * verdicts, message kinds, entity kinds, classes and travel directions. Every enum carries the
 * replication edition marker except the last three.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

[EditionFeature(Feature.Replication)]
public enum SyncDirection { Inbound = 1, Outbound = 2 }

[EditionFeature(Feature.Replication)]
public enum SharedRefusalReason
{
    /// <summary>
    /// None is 0, so a default SharedRefusalReason means there is no refusal.
    /// </summary>
    None = 0, IdentityClash = 1, ContentMismatch = 2, NaturalKeyClash = 3,
    PromotionIncomplete = 4, DirectoryClash = 5, ParentMissing = 6
}

[EditionFeature(Feature.Replication)]
public enum StockDeltaOutcome { Applied = 1, AlreadyApplied = 2 }

[EditionFeature(Feature.Replication)]
public enum SyncIncidentKind { MalformedRejected = 1, ImpossibleStateDisclosed = 2 }

[EditionFeature(Feature.Replication)]
public enum SyncIncidentReason
{
    /// <summary>
    /// Each reason has a fixed number, so a stored or exported reason keeps its meaning only while
    /// these numbers stay the same.
    /// </summary>
    ChunkMalformed = 1, FrameUnreadable = 2, UnknownEntityKind = 3,
    NegativeStockAfterMerge = 4, CreditLimitExceededAfterMerge = 5,
    DuplicateCoordinate = 6, CoordinateWithoutDocument = 7,
    ImplausibleRemoteStamp = 8, DuplicateIdentity = 9, TwoMasterPcs = 10,
    ForeignMasterClaim = 11, DuplicateDocument = 12,
    SellerLinkConflict = 13, LotClash = 14
}

[EditionFeature(Feature.Replication)]
public enum SyncLogExportVerdict { Written = 1, NothingRecorded = 2, CouldNotWrite = 3 }

[EditionFeature(Feature.Replication)]
public enum SettlementSubject
{
    RecordClash = 1, Incident = 2, AccountClash = 3, ProductClash = 4
}

[EditionFeature(Feature.Replication)]
public enum SettlementVerdict
{
    Settled = 1, AlreadySettled = 2, UnknownSubject = 3,
    NameInvalid = 4, NameNotAvailable = 5, NotInConflict = 6
}

[EditionFeature(Feature.Replication)]
public enum ReplicationMessageKind
{
    /// <summary>
    /// Message kinds run from 16 to 38. From 19 on, each request kind is followed directly by its
    /// answer kind; for example, DocumentRequest 21 is answered by DocumentChunk 22.
    /// </summary>
    Request = 16, Chunk = 17, Refusal = 18,
    CoordinatorClaimRequest = 19, CoordinatorClaimProof = 20,
    DocumentRequest = 21, DocumentChunk = 22,
    StreamSetRequest = 23, StreamSetChunk = 24,
    SharedManifestRequest = 25, SharedManifestPage = 26,
    SharedRowRequest = 27, SharedRowPage = 28,
    HeldOrderClaimRequest = 29, HeldOrderClaimVerdict = 30,
    RevocationListRequest = 31, RevocationList = 32,
    MasterIdentityRequest = 33, MasterIdentity = 34,
    CredentialRequest = 35, Credentials = 36,
    PeerVersionReport = 37, PeerVersionAck = 38
}

[EditionFeature(Feature.Replication)]
public enum ReplicationRefusal
{
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches no refusal.
    /// </summary>
    NotPaired = 1, Unreadable = 2, Unavailable = 3,
    NotThisTillsStream = 4, UnknownDocumentKind = 5,
    DocumentPartsDisagree = 6, NotCoordinator = 7
}

public enum SharedEntityKind
{
    Product = 1, TaxGroup = 2, Customer = 3, Supplier = 4,
    User = 5, Setting = 6, ProductImage = 7, Promotion = 8, MoneyDirectory = 9
}

public enum ReplicationClass { A = 1, B = 2, C = 3, D = 4, Dv = 5, E = 6, F = 7, G = 8, H = 9 }

/// <summary>
/// Both is 3, the sum of Up (1) and Down (2), although the enum has no Flags attribute.
/// </summary>
public enum TravelDirection { None = 0, Up = 1, Down = 2, Both = 3 }
