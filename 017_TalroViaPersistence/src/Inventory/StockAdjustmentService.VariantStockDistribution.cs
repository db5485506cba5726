using System.Text;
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
        /// Mirrors the "SourceLot { Number = ..., ... }" layout a record produces, so audit output
        /// reads the same as the record types beside it.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("SourceLot");
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always separates the last member from
            // the closing brace.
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

        public static bool operator ==(SourceLot left, SourceLot right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Each field is folded in by multiplying the running hash by this constant and adding
            // the next field's hash, in the same order Equals compares them. The arithmetic wraps
            // silently on overflow, which is harmless for a hash.
            const int factor = -1521134295;
            // EqualityComparer<string>.Default returns 0 for a null Number, so a default SourceLot
            // can still be hashed without throwing.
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
        /// Two lots are equal only when all seven members match. Two lots with the same number but
        /// a different cost, price, supplier or receipt count as distinct lots.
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
        /// The out parameter names match the property names, so positional patterns and
        /// deconstruction read the same as on a record.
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

    private sealed record NewVariantLot(Guid Uid, Guid VariantUid, SourceLot Source);

    private sealed class DistributionDocument(Guid uid, Guid key)
    {
        public Guid Uid { get; } = uid;
        public Guid Key { get; } = key;
        public List<DocumentLine> Lines { get; } = [];
    }

    /// <summary>
    /// Holds the state gathered for one distribution. PlainHeld is keyed by product alone, while
    /// LotHeld is keyed by product and location. VariantLots finds an existing lot by product and
    /// lot number, so the same number under two products stays separate.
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
    /// Thrown to abort a distribution while carrying the write that was refused. A catcher reads
    /// the refusal from Write instead of from the message.
    /// </summary>
    private sealed class DistributionRefusal(VariantStockDistributionWrite write) : Exception
    {
        public VariantStockDistributionWrite Write { get; } = write;
    }

    /// <summary>
    /// DeltaE6 is a quantity scaled by one million. A value of 2500000 stands for 2.5 units.
    /// </summary>
    private readonly record struct EarlierLeg(Guid ProductUid, Guid LocationUid, long DeltaE6, Guid UserUid, int BusinessDay, long OccurredAtMicroseconds, long SystemClockMicroseconds, int TimeConfidence);

    private readonly partial struct VariantMoveFacts : IEquatable<VariantMoveFacts>
    {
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

        /// <summary>
        /// The From* and To* values describe the two ends of one unit move. UnitExists and ToExists
        /// say whether each end was actually found.
        /// </summary>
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
        /// Only these four members are exposed. The other fields are set solely through the
        /// constructor.
        /// </summary>
        public bool UnitExists { get => _unitExists; init => _unitExists = value; }
        public Guid ProductUid { get => _productUid; init => _productUid = value; }
        public SerialState State { get => _state; init => _state = value; }
        public Guid? LocationUid { get => _locationUid; init => _locationUid = value; }
    }
}
