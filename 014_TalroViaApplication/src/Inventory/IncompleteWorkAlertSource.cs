using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>The devices and products the owner still has to complete, on the dashboard.</summary>
/// <remarks>
/// Devices are named before products; the count is the total of both lists, while at most
/// <see cref="Named"/> items are named altogether. Users without inventory access get nothing.
/// </remarks>
[EditionFeature(Feature.CoreInventory)]
public sealed class IncompleteWorkAlertSource(IIncompleteWorkSource source):IAlertSource
{
    private readonly IIncompleteWorkSource source=source??throw new ArgumentNullException(nameof(source));
    /// <summary>The most items the panel names, devices and products together.</summary>
    public const int Named=5;
    /// <summary>The event in the Action Needed panel.</summary>
    public AlertDefinition Definition=>AlertCatalog.DevicesToComplete;
    /// <summary>The two lists, the devices before the products.</summary>
    public Task<AlertSourceRead?> ReadAsync(UserActor actor,DateTimeOffset now,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Returning null rather than a zero count keeps users without inventory access from seeing
        // the alert at all.
        if(!actor.Permissions.Has(Permissions.InventoryView))return Task.FromResult<AlertSourceRead?>(null);
        // Total still counts every incomplete item, not only the named ones.
        IncompleteWork read=source.Read(Named);
        // Named is passed to Read and also caps each list, so at most five items show whatever
        // Read returns. Products only fill the places devices leave: with 3 devices, 2 products
        // show; with 5 or more, none.
        return Task.FromResult<AlertSourceRead?>(new(read.Total,
        [.. read.Devices.Take(Named).Select(x=>new AlertItem(x.VariantLabel.Length==0?x.Name:x.Name+" "+x.VariantLabel,x.Code,
            null,null,null,null,null,null,x.Gaps,default,false)),
        .. read.Products.Take(Named-Math.Min(read.Devices.Count,Named)).Select(x=>new AlertItem(x.Name,x.Sku,
            null,null,null,null,null,null,default,x.Gaps,true))]));
    }
}
