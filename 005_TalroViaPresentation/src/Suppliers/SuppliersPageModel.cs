using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// A supplier page's balance and its two record tabs together: the sentence in the headline, the figure, its direction,
/// the caption, and the bills and payments lists under it.
/// </summary>
public sealed record SupplierMoneyPage(string Sentence, string Figure, BalanceDirection Direction, string Caption,
    SupplierTab Bills, SupplierTab Payments);

/// <summary>
/// The shop facts a supplier's page shows: orders waiting, orders late, and the last delivery with its supplier.
/// </summary>
public sealed record SupplierShopFacts(int OrdersWaiting,
                                       int OrdersLate,
                                       DateTimeOffset? LastDeliveryAtUtc,
                                       string? LastDeliverySupplier);

/// <summary>
/// The page's shortlist option: one supplier and the key opening it again.
/// </summary>
public sealed record SupplierOption(string Key, string Name);

/// <summary>
/// An offer pointing at one supplier: its id, the lead, the text and the words of the action opening it.
/// </summary>
public sealed record SupplierOffer(Guid SupplierUid, string Lead, string Text, string OpenText);

/// <summary>
/// The supplier page's quick-add shortcut: a typed name can be carried into the supplier editor as a new supplier,
/// offered only where this terminal writes suppliers and the actor may create one.
/// </summary>
public sealed class SupplierQuickAdd
{
    /// <summary>The supplier editor the shortcut opens into.</summary>
    private readonly SupplierEditorViewModel? panel;

    /// <summary>The gate: the editor's own create permission.</summary>
    private readonly Func<bool> mayCreate;

    /// <summary>The words the shortcut is drawn in.</summary>
    private readonly ILocaliser localiser;

    /// <summary>
    /// Creates the shortcut over the supplier editor, the permission its create action needs, and the words it is drawn in.
    /// </summary>
    /// <param name="panel">The supplier editor; may be null.</param>
    /// <param name="mayCreate">Whether its create action is permitted.</param>
    /// <param name="localiser">The words; what reads them <see cref="ActionText"/>.</param>
    public SupplierQuickAdd(SupplierEditorViewModel? panel, Func<bool> mayCreate, ILocaliser localiser)
    {
        // Only the gate and the words are required; a null editor is allowed and leaves the
        // shortcut permanently withdrawn.
        ArgumentNullException.ThrowIfNull(mayCreate);
        ArgumentNullException.ThrowIfNull(localiser);

        // The editor is kept as given; IsOffered checks its terminal standing on every read, so a
        // standing refreshed later takes effect without rebuilding this object.
        this.panel = panel;
        this.mayCreate = mayCreate;
        this.localiser = localiser;
    }

    /// <summary>
    /// The supplier editor the shortcut opens into; null when none was given.
    /// </summary>
    public SupplierEditorViewModel? Panel => panel;

    /// <summary>True when this terminal writes suppliers and the actor may create one.</summary>
    public bool IsOffered => panel is { ThisTerminalOriginates: true } && mayCreate();

    /// <summary>The button's words while it is offered; empty while it is withdrawn, which is what marks it withdrawn.</summary>
    public string ActionText => IsOffered ? localiser.Text(SuppliersPageStringKeys.QuickAdd) : string.Empty;

    /// <summary>
    /// Refreshes the supplier editor's standing so the shortcut can be offered.
    /// </summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>A task that completes when the standing has loaded.</returns>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => panel?.RefreshStandingAsync(cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Opens the supplier editor for a new supplier, named what was typed. Does nothing while the shortcut is withdrawn.
    /// </summary>
    /// <param name="typed">The supplier's name as it has been typed, carried into the editor.</param>
    /// <returns>True when the create was started; false when the shortcut is withdrawn.</returns>
    public bool Begin(string? typed)
    {
        // IsOffered is read again here rather than trusted from the caller, so a permission lost
        // since the button was drawn still stops the create.
        if (!IsOffered)
        {
            return false;
        }

        // IsOffered is only true when panel matched the pattern, so the null-forgiving dereference
        // cannot meet a null editor here.
        panel!.BeginNew(typed);
        return true;
    }
}
