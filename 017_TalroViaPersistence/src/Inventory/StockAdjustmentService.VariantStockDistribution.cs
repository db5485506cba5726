/*
 * Supports moving a main product's stock onto its variants. DistributeToVariantsAsync hands the
 * request to PerformVariantDistributionAsync, and the helpers here do the smaller steps.
 * DistributionKey derives a repeatable key for each location. ReplayedDistribution answers a retry
 * when every location's document is already recorded. AddShare adds paired movements and document
 * lines for plain stock, and UnitProductRow builds a guarded update that moves a serialised unit
 * to a new product. Nested types carry the working state: lot attributes compared by value,
 * per-location documents, resolved holdings and lookups, a refusal that travels as an exception,
 * and per-unit facts.
 */
using System.Text;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

public sealed partial class StockAdjustmentService : IDeviceCostCorrector, IDeviceVariantWriter, IVariantStockDistributor, IEarlierVariantSplitPublisher, IAdjustmentWriter, IWritesAuditWithinTransaction
{
    private readonly partial struct SourceLot : IEquatable<SourceLot>
    {
        /// <summary>
        /// The text takes the form "SourceLot { Number = ..., ManufacturedOn = ..., ... }", listing
        /// all seven members in declaration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("SourceLot");
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (PrintMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Number = ");
            builder.Append(Number);
            builder.Append(", ManufacturedOn = ");
            builder.Append(ManufacturedOn.ToString());
            builder.Append(", ExpiresOn = ");
            builder.Append(ExpiresOn.ToString());
            builder.Append(", CostE4 = ");
            builder.Append(CostE4.ToString());
            builder.Append(", MrpE4 = ");
            builder.Append(MrpE4.ToString());
            builder.Append(", SupplierUid = ");
            builder.Append(SupplierUid.ToString());
            builder.Append(", ReceiptUid = ");
            builder.Append(ReceiptUid.ToString());
            return true;
        }

        public static bool operator !=(SourceLot left, SourceLot right) => !(left == right);

        /// <summary>
        /// Equality is by value over all seven members, through Equals below, so two lots built
        /// from the same values are interchangeable as dictionary keys.
        /// </summary>
        public static bool operator ==(SourceLot left, SourceLot right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Each member is folded in by multiplying the running hash by this constant and adding
            // the member's hash, so lots that are equal under Equals always hash alike.
            const int factor = -1521134295;
            // The default comparers accept null, so a default SourceLot whose Number is null can
            // still be hashed and compared without throwing.
            int hash = EqualityComparer<string>.Default.GetHashCode(Number);
            hash = hash * factor + EqualityComparer<long?>.Default.GetHashCode(ManufacturedOn);
            hash = hash * factor + EqualityComparer<long?>.Default.GetHashCode(ExpiresOn);
            hash = hash * factor + EqualityComparer<long?>.Default.GetHashCode(CostE4);
            hash = hash * factor + EqualityComparer<long?>.Default.GetHashCode(MrpE4);
            hash = hash * factor + EqualityComparer<Guid?>.Default.GetHashCode(SupplierUid);
            return hash * factor + EqualityComparer<Guid?>.Default.GetHashCode(ReceiptUid);
        }

        public override bool Equals(object? obj) => obj is SourceLot other && Equals(other);

        /// <summary>
        /// Nullable members match only when both are null or both hold the same value, so a lot
        /// with no cost differs from a lot whose cost is zero.
        /// </summary>
        public bool Equals(SourceLot other) =>
            EqualityComparer<string>.Default.Equals(Number, other.Number)
            && EqualityComparer<long?>.Default.Equals(ManufacturedOn, other.ManufacturedOn)
            && EqualityComparer<long?>.Default.Equals(ExpiresOn, other.ExpiresOn)
            && EqualityComparer<long?>.Default.Equals(CostE4, other.CostE4)
            && EqualityComparer<long?>.Default.Equals(MrpE4, other.MrpE4)
            && EqualityComparer<Guid?>.Default.Equals(SupplierUid, other.SupplierUid)
            && EqualityComparer<Guid?>.Default.Equals(ReceiptUid, other.ReceiptUid);

        /// <summary>
        /// Yields the seven members in constructor order, so a lot can be unpacked as var (number,
        /// made, expires, cost, mrp, supplier, receipt) = lot.
        /// </summary>
        public void Deconstruct(out string Number,
            out long? ManufacturedOn, out long? ExpiresOn,
            out long? CostE4, out long? MrpE4,
            out Guid? SupplierUid, out Guid? ReceiptUid)
        {
            Number = this.Number; ManufacturedOn = this.ManufacturedOn; ExpiresOn = this.ExpiresOn;
            CostE4 = this.CostE4; MrpE4 = this.MrpE4; SupplierUid = this.SupplierUid; ReceiptUid = this.ReceiptUid;
        }
    }


    private readonly partial struct SourceLot
    {
        /// <summary>
        /// Stores every argument exactly as given; no member is checked or defaulted.
        /// </summary>
        public SourceLot(string number, long? manufacturedOn, long? expiresOn, long? costE4, long? mrpE4,
            Guid? supplierUid, Guid? receiptUid)
        {
            Number = number;
            ManufacturedOn = manufacturedOn;
            ExpiresOn = expiresOn;
            CostE4 = costE4;
            MrpE4 = mrpE4;
            SupplierUid = supplierUid;
            ReceiptUid = receiptUid;
        }

        public string Number { get; }
        public long? ManufacturedOn { get; }
        public long? ExpiresOn { get; }
        public long? CostE4 { get; }
        public long? MrpE4 { get; }
        public Guid? SupplierUid { get; }
        public Guid? ReceiptUid { get; }
    }

    /// <summary>
    /// Moves a main product's stock onto its variants: plain quantities per location and lot, and
    /// serialised units one by one. Each location's share is one adjustment document.
    /// </summary>
    public Task<VariantStockDistributionWrite> DistributeToVariantsAsync(
        Guid actorUid, Guid? registerUid, VariantStockDistribution request, CancellationToken cancellationToken = default) =>
        PerformVariantDistributionAsync(request, actorUid, registerUid, cancellationToken);

    // One location's client key: the request's key and the location, so a retry finds every
    // document the first attempt wrote.
    private static Guid DistributionKey(Guid clientKey, Guid locationUid)
    {
        // The two 16-byte Guids fill the 32-byte buffer exactly: the request key in the first
        // half, the location in the second.
        Span<byte> both = stackalloc byte[32];
        clientKey.TryWriteBytes(both[..16]);
        locationUid.TryWriteBytes(both[16..]);
        Span<byte> hash = stackalloc byte[32];
        // The hash depends on both Guids, so the same request and location always give the same
        // key, while another location under the same request gives a different one.
        System.Security.Cryptography.SHA256.HashData(both, hash);
        // Only the first 16 of the 32 hash bytes are used, which is the size of a Guid.
        return new Guid(hash[..16]);
    }

    // A distribution whose every share is already recorded, answered as the first one was.
    private VariantStockDistributionWrite? ReplayedDistribution(IEnumerable<Guid> keys)
    {
        // The two lists are filled in key order, so the document uid and number at each position
        // belong together.
        var uids = new List<Guid>();
        var numbers = new List<string>();
        foreach (var key in keys)
        {
            if (Replay(key) is not { } recorded)
            {
                // A single missing share means the earlier attempt did not record every location,
                // so null is returned instead of a partial answer.
                return null;
            }

            uids.Add(recorded.DocumentUid);
            numbers.Add(recorded.DocumentNumber);
        }

        // An empty key set also yields null, so a replay is never reported with no documents.
        return uids.Count == 0
            ? null
            : new VariantStockDistributionWrite(VariantStockDistributionVerdict.Applied, uids, numbers, true, default, null);
    }

    // One plain move: out of the main product, into the variant at the value it left at.
    private void AddShare(
        List<StockMovementRequest> movements, DistributionDocument share, Guid parentUid, Guid variantUid,
        Guid locationUid, Quantity quantity, Guid? sourceLot, Guid? variantLot, Money? unitCost)
    {
        // Taken from the parent at the location, out of the source lot when one is given.
        movements.Add(new StockMovementRequest(parentUid, locationUid, quantity, MovementDirection.Decrease,
            MovementReason.VariantChange, StockSourceType.Adjustment, share.Uid, BatchUid: sourceLot));
        // Added to the variant at the same location and quantity, carrying the unit cost and the
        // variant's own lot.
        movements.Add(new StockMovementRequest(variantUid, locationUid, quantity, MovementDirection.Increase,
            MovementReason.VariantChange, StockSourceType.Adjustment, share.Uid, UnitCost: unitCost, BatchUid: variantLot));
        // Worked case: moving 5 onto an empty share adds a parent line of -5 with arguments 1 and
        // 0, then a variant line of +5 with 2 and 1. The share's lines therefore always balance to
        // zero per move.
        share.Lines.Add(new DocumentLine(ids.NewId(), share.Lines.Count + 1, share.Lines.Count, parentUid,
            Quantity.Zero(quantity.Unit) - quantity, sourceLot, null));
        share.Lines.Add(new DocumentLine(ids.NewId(), share.Lines.Count + 1, share.Lines.Count, variantUid,
            quantity, variantLot, null, unitCost));
    }

    /// <summary>
    /// Copies the dictionary's values into a collection for the overload; the keys are not used.
    /// </summary>
    private void AbandonAll(Dictionary<Guid, OpenOperation> operations) => AbandonAll([.. operations.Values]);

    // The row that gives a unit its new product, guarded on the product it had when read.
    private static FinalisationRow UnitProductRow(Guid serialUid, Guid fromProductUid, Guid toProductUid) =>
        new(
            "UPDATE serial SET product_uid = ?2 WHERE uid = ?1 AND product_uid = ?3;",
            statement =>
            {
                // Placeholders are bound by number: ?1 is the unit, ?2 the new product and ?3 the
                // product read earlier. If the unit's product has changed since it was read, the
                // WHERE clause matches no row.
                SecurityRowStamp.BindUid(statement, 1, serialUid);
                SecurityRowStamp.BindUid(statement, 2, toProductUid);
                SecurityRowStamp.BindUid(statement, 3, fromProductUid);
            });

    /// <summary>
    /// Pairs the uid of a variant lot with its variant and the source lot whose attributes it is
    /// built from.
    /// </summary>
    private sealed record NewVariantLot(Guid Uid, Guid VariantUid, SourceLot Source);

    /// <summary>
    /// One location's adjustment document. AddShare appends two lines to Lines for each move, so
    /// the list grows in move order.
    /// </summary>
    private sealed class DistributionDocument(Guid uid, Guid key)
    {
        public Guid Uid { get; } = uid;
        public Guid Key { get; } = key;
        public List<DocumentLine> Lines { get; } = [];
    }

    /// <summary>
    /// Lookups that the distribution builds up: LotHeld is keyed by product and location,
    /// VariantLots maps a variant and lot number to an existing lot's uid and expiry, and UnitFacts
    /// holds per-unit facts keyed by Guid.
    /// </summary>
    private sealed record DistributionResolved(
        HashSet<Guid> Variants,
        Dictionary<Guid, long> PlainHeld,
        Dictionary<(Guid Product, Guid Location), long> LotHeld,
        Dictionary<Guid, SourceLot> Lots,
        Dictionary<(Guid Product, string Number), (Guid Uid, long? Expiry)> VariantLots,
        Dictionary<Guid, VariantMoveFacts> UnitFacts,
        Dictionary<Guid, long> UnitCostE4,
        Unit BaseUnit);

    /// <summary>
    /// Carries a finished result instead of a message, so code that catches it can return Write
    /// directly.
    /// </summary>
    private sealed class DistributionRefusal(VariantStockDistributionWrite write) : Exception
    {
        public VariantStockDistributionWrite Write { get; } = write;
    }

    /// <summary>
    /// One product's quantity change at one location, together with the user, business day,
    /// timestamps and time confidence recorded with it.
    /// </summary>
    private readonly record struct EarlierLeg(Guid ProductUid, Guid LocationUid, long DeltaE6, Guid UserUid, int BusinessDay, long OccurredAtMicroseconds, long SystemClockMicroseconds, int TimeConfidence);

    private readonly partial struct VariantMoveFacts : IEquatable<VariantMoveFacts>
    {
        /// <summary>
        /// All fourteen fields take part in equality and hashing, but only four are exposed through
        /// properties.
        /// </summary>
        private readonly bool _unitExists;
        private readonly Guid _productUid;
        private readonly SerialState _state;
        private readonly Guid? _locationUid;
        private readonly long? _costE4;
        private readonly Guid? _fromParent;
        private readonly int _fromCapture;
        private readonly int _fromDeviceType;
        private readonly int _fromState;
        private readonly bool _toExists;
        private readonly Guid? _toParent;
        private readonly int _toCapture;
        private readonly int _toDeviceType;
        private readonly int _toState;

        public VariantMoveFacts(
            bool UnitExists,
            Guid ProductUid,
            SerialState State,
            Guid? LocationUid,
            long? CostE4,
            Guid? FromParent,
            int FromCapture,
            int FromDeviceType,
            int FromState,
            bool ToExists,
            Guid? ToParent,
            int ToCapture,
            int ToDeviceType,
            int ToState)
        {
            _unitExists = UnitExists;
            _productUid = ProductUid;
            _state = State;
            _locationUid = LocationUid;
            _costE4 = CostE4;
            _fromParent = FromParent;
            _fromCapture = FromCapture;
            _fromDeviceType = FromDeviceType;
            _fromState = FromState;
            _toExists = ToExists;
            _toParent = ToParent;
            _toCapture = ToCapture;
            _toDeviceType = ToDeviceType;
            _toState = ToState;
        }

        /// <summary>
        /// These init accessors assign the readonly fields during initialisation, for example in a
        /// with-expression. The other ten fields can only be set through the constructor.
        /// </summary>
        public bool UnitExists { get => _unitExists; init => _unitExists = value; }
        public Guid ProductUid { get => _productUid; init => _productUid = value; }
        public SerialState State { get => _state; init => _state = value; }
        public Guid? LocationUid { get => _locationUid; init => _locationUid = value; }

        public static bool operator !=(VariantMoveFacts left, VariantMoveFacts right) => !(left == right);

        public static bool operator ==(VariantMoveFacts left, VariantMoveFacts right) => left.Equals(right);

        public override bool Equals(object? obj) => obj is VariantMoveFacts other && Equals(other);

        /// <summary>Two fact sets are equal only when every one of their fourteen members matches.</summary>
        public bool Equals(VariantMoveFacts other) =>
            _unitExists == other._unitExists && _productUid == other._productUid && _state == other._state
            && _locationUid == other._locationUid && _costE4 == other._costE4 && _fromParent == other._fromParent
            && _fromCapture == other._fromCapture && _fromDeviceType == other._fromDeviceType
            && _fromState == other._fromState && _toExists == other._toExists && _toParent == other._toParent
            && _toCapture == other._toCapture && _toDeviceType == other._toDeviceType && _toState == other._toState;

        public override int GetHashCode()
        {
            // Combines all fourteen fields in the same order that Equals compares them, so fact
            // sets that are equal always share a hash.
            var hash = new HashCode();
            hash.Add(_unitExists);
            hash.Add(_productUid);
            hash.Add(_state);
            hash.Add(_locationUid);
            hash.Add(_costE4);
            hash.Add(_fromParent);
            hash.Add(_fromCapture);
            hash.Add(_fromDeviceType);
            hash.Add(_fromState);
            hash.Add(_toExists);
            hash.Add(_toParent);
            hash.Add(_toCapture);
            hash.Add(_toDeviceType);
            hash.Add(_toState);
            return hash.ToHashCode();
        }
    }
}
