using System.Globalization;
using Avalonia.Data.Converters;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Picks a statement line's balance colour from its running side.
///
/// <para>
/// <see cref="StatementDirection.Clear"/> is not a direction but the running
/// balance settling at zero, and reads as such.
/// </para>
/// </summary>
[EditionFeature(Feature.Payments)]
public sealed class StatementDirectionConverter : IValueConverter
{
    /// <summary>The one shared instance, named so a style can reference it.</summary>
    public static StatementDirectionConverter Instance { get; } = new();

    /// <inheritdoc/>
    public object Convert(
        object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            StatementDirection.YouOwe => BalanceDirection.YouOwe,
            StatementDirection.OwesYou => BalanceDirection.OwesYou,
            StatementDirection.Settled => BalanceDirection.Clear,

            // A summary line's balance, which runs both sides.
            null => BalanceDirection.Clear,
            _ => throw new ArgumentOutOfRangeException(
                nameof(value), value, "Every statement direction needs a balance colour."),
        };

    /// <inheritdoc/>
    public object ConvertBack(
        object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("A balance's direction is shown, never edited.");
}

/// <summary>
/// Lets the customer account shown switch to another group.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed partial class CustomerChangeGroupLink : UserControl
{
    /// <summary>Creates the link and loads its layout.</summary>
    public CustomerChangeGroupLink() => InitializeComponent();

    /// <summary>
    /// Wired from the link's layout; runs only on a click, and does nothing unless the control sits
    /// inside a customer account's data context.
    /// </summary>
    private void OnChangeGroup(object? sender, RoutedEventArgs e)
    {
        // Any other or missing data context leaves the click ignored rather than failing, since
        // the link may be placed before its account is bound.
        if (DataContext is CustomerAccountViewModel account)
        {
            // The group change is started without awaiting here; the returned task is handed to
            // the customers view to watch, so the click handler itself never blocks the UI thread.
            CustomersView.Observe(account.ChangeGroupAsync());
        }
    }
}
