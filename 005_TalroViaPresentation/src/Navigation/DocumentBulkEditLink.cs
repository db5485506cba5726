namespace TalroVia.Presentation.Navigation;

/// <summary>
/// Links a document to the bulk-edit surface that owns it. Until a route is attached, opening
/// reports false; the label is supplied by whoever attaches the route.
/// </summary>
public sealed class DocumentBulkEditLink
{
    private Func<string>? label;
    private Func<Guid, bool>? route;

    public bool IsAttached => route is not null;
    public string Label => label?.Invoke() ?? string.Empty;

    /// <summary>
    /// Calling again replaces both the label and the route; neither may be null.
    /// </summary>
    public void Attach(Func<string> label, Func<Guid, bool> route)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(route);
        this.label = label;
        this.route = route;
    }

    /// <summary>
    /// Returns false, without throwing, before Attach has been called.
    /// </summary>
    public bool Open(Guid documentUid) => route?.Invoke(documentUid) ?? false;
}
