using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

/// <summary>The adjustment writer — document, legs, serial moves, pin.</summary>
public sealed partial class StockAdjustmentService
    : IAdjustmentWriter, IDeviceCostCorrector, IDeviceVariantWriter, IVariantStockDistributor,
        IEarlierVariantSplitPublisher, TalroVia.Core.Auditing.IWritesAuditWithinTransaction
{
    /// <summary>What a variant move checks about the unit and its source and target variants.</summary>
    private readonly partial struct VariantMoveFacts
    {
        /// <summary>
        /// Nullable, so a unit without a recorded cost is kept apart from one costed at zero.
        /// </summary>
        public long? CostE4 { get => _costE4; init => _costE4 = value; }
        public Guid? FromParent { get => _fromParent; init => _fromParent = value; }
        public int FromCapture { get => _fromCapture; init => _fromCapture = value; }
        public int FromDeviceType { get => _fromDeviceType; init => _fromDeviceType = value; }
        public int FromState { get => _fromState; init => _fromState = value; }
        /// <summary>
        /// When false, the To fields hold their defaults and carry no facts about the target.
        /// </summary>
        public bool ToExists { get => _toExists; init => _toExists = value; }
        public Guid? ToParent { get => _toParent; init => _toParent = value; }
        public int ToCapture { get => _toCapture; init => _toCapture = value; }
        public int ToDeviceType { get => _toDeviceType; init => _toDeviceType = value; }
        public int ToState { get => _toState; init => _toState = value; }

        /// <summary>
        /// Deconstruct also hands out UnitExists, ProductUid, State and LocationUid, which this
        /// part of the partial struct does not declare, so the out order must stay in step with the
        /// tuple patterns that take these facts apart.
        /// </summary>
        public void Deconstruct(out bool UnitExists, out Guid ProductUid, out SerialState State,
            out Guid? LocationUid, out long? CostE4, out Guid? FromParent, out int FromCapture,
            out int FromDeviceType, out int FromState, out bool ToExists, out Guid? ToParent,
            out int ToCapture, out int ToDeviceType, out int ToState)
        {
            // Each out parameter is filled straight from the property of the same name, so adding
            // or reordering facts means changing the signature and these assignments together.
            UnitExists = this.UnitExists;
            ProductUid = this.ProductUid;
            State = this.State;
            LocationUid = this.LocationUid;
            CostE4 = this.CostE4;
            FromParent = this.FromParent;
            FromCapture = this.FromCapture;
            FromDeviceType = this.FromDeviceType;
            FromState = this.FromState;
            ToExists = this.ToExists;
            ToParent = this.ToParent;
            ToCapture = this.ToCapture;
            ToDeviceType = this.ToDeviceType;
            ToState = this.ToState;
        }
    }

    /// <summary>One journal line with its REQUEST line.</summary>
    internal readonly record struct DocumentLine(
        Guid Uid, int LineNo, int RequestLine, Guid ProductUid, Quantity Delta,
        Guid? BatchUid, Guid? SerialUid, Money? UnitCost = null);

    /// <summary>A verdict refusing the whole adjustment.</summary>
    internal sealed class AdjustmentRefusal(AdjustmentVerdict verdict, int line,
        Quantity? available = null, int document = 0) : Exception
    {
        public AdjustmentVerdict Verdict { get; } = verdict;
        public int Document { get; } = document;
        public int Line { get; } = line;
        public Quantity? Available { get; } = available;
    }

    internal readonly record struct SerialMove(
        int Line, Guid SerialUid, SerialState State, Guid LocationUid);

    internal readonly record struct PinnedPosition(
        int RequestLine, Guid ProductUid, Guid? BatchUid, long TotalScaled,
        long BatchScaled);
}
