using Avalonia.Interactivity;

namespace TalroVia.Presentation.Suppliers;

/// <summary>A row of an open supplier's table was invoked (double-click or Enter): the row to open.</summary>
public sealed class SupplierRowInvokedEventArgs(RoutedEvent routedEvent, SupplierTableRow row) : RoutedEventArgs(routedEvent)
{
    /// <summary>The invoked row.</summary>
    public SupplierTableRow Row { get; } = row;
}
