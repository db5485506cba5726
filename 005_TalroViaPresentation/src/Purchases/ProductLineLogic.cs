using System.ComponentModel;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>A routed event that concerns one product line row.</summary>
public sealed class ProductLineEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The row is not checked for null; handlers receive whatever was passed in.
    /// </summary>
    public ProductLineEventArgs(RoutedEvent routedEvent, IProductLineRow row) : base(routedEvent) => Row = row;

    /// <summary>The row the event is about.</summary>
    public IProductLineRow Row { get; }
}

/// <summary>
/// What a table of product lines says regardless of which screen owns it.
/// </summary>
/// <remarks>
/// Both receiving screens show their lines through this contract: the texts a row displays, the fields
/// the operator types into, and the notification that any of them changed.
/// </remarks>
public interface IProductLineRow : INotifyPropertyChanged
{
    /// <summary>The product's name.</summary>
    string ProductName { get; }

    /// <summary>Whatever distinguishes one row from another when two name the same product.</summary>
    string Detail { get; }

    /// <summary>A short marker shown beside the row.</summary>
    string Badge { get; }

    /// <summary>What the table's quantity column is called, or empty when it names no quantity.</summary>
    string QuantityName { get; }

    /// <summary>The quantity, as the operator types it.</summary>
    InputField Quantity { get; }

    /// <summary>What the quantity's figures stand as.</summary>
    /// <remarks>Empty until a unit is chosen.</remarks>
    string Unit { get; }

    /// <summary>What the table's cost column is called, or empty when it names no cost.</summary>
    string CostName { get; }

    /// <summary>The cost, as the operator types it.</summary>
    InputField Cost { get; }

    /// <summary>The derived money line. Wholly derived, so read-only.</summary>
    string TotalText { get; }

    /// <summary>What tells the operator a field needs attention.</summary>
    string Problem { get; }

    /// <summary>
    /// A second line of measure a row may show beneath its figures, empty when there is none.
    /// </summary>
    string ExtraOneText { get; }

    /// <summary>
    /// A row's own cost as text; empty by default.
    /// </summary>
    string CostText => string.Empty;

    /// <summary>A further line a row may show, empty when there is none.</summary>
    string ExtraTwoText { get; }

    /// <summary>
    /// What the remove button is called on the screen that holds the table.
    /// </summary>
    string RemoveName { get; }
}
