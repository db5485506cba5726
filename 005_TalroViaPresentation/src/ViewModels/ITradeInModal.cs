using System.ComponentModel;
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The modal seam over the trade-in workflow — names only what the shared trade-in
/// modal presents: entry, line moves in two directions and dismissal. The window references
/// this seam, never the concrete view-model.</summary>
public interface ITradeInModal : INotifyPropertyChanged
{
    /// <summary>
    /// The window reads this for visibility; Dismiss reports through its own return value.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>The read-only taking facts; <c>null</c> unless an implementation supplies them.</summary>
    TradeInTakingFacts? Taking => null;

    void Enter();

    /// <summary>
    /// The sign of direction picks which way a line moves through the modal.
    /// </summary>
    void Move(int direction);

    /// <summary>
    /// The returned flag reports whether the modal accepted the dismissal.
    /// </summary>
    bool Dismiss();

    /// <summary>Releases the seam's own resources.</summary>
    void Release();
}

/// <summary>The read-only taking composition — the device's facts, its condition and its
/// codes.</summary>
public sealed record TradeInTakingFacts(
    TradeInDisplayFacts Device,
    DeviceCondition? Condition,
    IReadOnlyList<DeviceCode> Codes);
