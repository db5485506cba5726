using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentIcons.Common;
using TalroVia.Application;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The physical-inventory page: draft a dated stock count, key counted stock, and
/// review the counts before they are approved.
/// </summary>
public sealed partial class StockCountsPageView : UserControl
{
    public StockCountsPageView()
    {
        InitializeComponent();
    }
}
