namespace TalroVia.Application.CustomerDisplay;

using TalroVia.Application.Sales;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

/// <summary>
/// Keeps the customer-facing screen's frame in step with the cart while the cashier works.
///
/// <para>
/// The display always shows exactly what the cashier's cart holds, so there is no second price
/// and nothing to reconcile.  The tender and "sale complete" screens are drawn over the same
/// cart frame.
/// </para>
///
/// <para>
/// Frames are derived from <see cref="ISalesCart.Changed"/> rather than from commands, so every
/// mutation of the cart repaints the display without the display module knowing the POS screens
/// exist.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CustomerDisplayCoordinator : ICustomerDisplayFrameSource, IDisposable
{
    private readonly ISalesCart _cart;
    private readonly Func<string> _businessName;
    private readonly Func<string> _idleMessage;
    private readonly Func<Guid, string>? _customerMobile;
    private readonly IScheduler? _scheduler;
    private readonly Func<bool>? _showMrpSavings;

    // The synchronization context current on the owner (UI) thread, for posting work back to it.
    private readonly SynchronizationContext? _owner = SynchronizationContext.Current;

    private bool _mirroring = true;
    private bool _onSalesScreen;
    private CustomerDisplayFrame? _lastCart;
    private CustomerDisplayTender? _tender;
    private CustomerDisplayTradeIns? _tenderTradeIns;
    private CustomerDisplayCompleted? _completed;
    private CustomerDisplayTradeIns? _completedTradeIns;
    private CustomerDisplayTradeInTaking? _taking;

    // The derived frame last produced, keyed by the facts it was derived from — see Derive.
    private DerivedFrame? _derived;

    // The cart projection last produced, keyed by the facts it was projected from — see CartFrame.
    private ProjectedCart? _projected;
    private int _cartVersion;

    // The attached customer's mobile number, read through the lookup rather than projected
    // from the cart because the cart carries only a uid.  Until the answer for the attached
    // uid lands, the frame's mobile is blank.
    private MobileLookup _mobileLookup = new(Guid.Empty, string.Empty);
    private readonly object _mobileGate = new();
    private Guid _mobileRequested = Guid.Empty;
    private volatile bool _disposed;

    public CustomerDisplayCoordinator(
        ISalesCart cart,
        Func<string> businessName,
        Func<string> idleMessage,
        Func<Guid, string>? customerMobile = null,
        IScheduler? scheduler = null,
        Func<bool>? showMrpSavings = null)
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(businessName);
        ArgumentNullException.ThrowIfNull(idleMessage);
        _cart = cart;
        _businessName = businessName;
        _idleMessage = idleMessage;
        _customerMobile = customerMobile;
        _scheduler = scheduler;
        _showMrpSavings = showMrpSavings;
        _cart.Changed += OnCartChanged;
    }

    /// <summary>Fires when the frame the customer sees changes.</summary>
    public event EventHandler? Changed;

    /// <summary>True when the customer screen is showing the sale rather than the idle greeting.</summary>
    public bool IsMirroring =>
        _mirroring && _onSalesScreen && (!_cart.IsEmpty || _tender is not null || _completed is not null);

    /// <summary>The frame for the current state; derived on demand, so callers can't observe a partial change.</summary>
    public CustomerDisplayFrame CurrentFrame
    {
        get
        {
            // Idle whenever mirroring is off, the sales screen is hidden, or the cart is empty
            // with no tender or receipt to hold.
            if (!IsMirroring)
            {
                return CustomerDisplayProjector.ProjectIdle(_businessName(), _idleMessage());
            }

            // The completed receipt replaces the cart fields on the same frame.
            if (_completed is not null)
            {
                // The receipt draws over the last projected cart when one is held, not the live
                // cart, which may already be empty.
                return Derive(_lastCart ?? CartFrame(), CustomerDisplayFrameKind.Completed, _completed, _completedTradeIns);
            }

            // While a tender or completed screen holds over a cart that has just emptied, the
            // frame kept in _lastCart still draws under it, so the customer never sees the lines
            // vanish mid-payment.
            var cart = _cart.IsEmpty && _lastCart is not null ? _lastCart : CartFrame();
            // The trade-in panel takes precedence over the tender screen and carries no trade-in
            // list of its own.
            if (_taking is not null)
            {
                return Derive(cart, CustomerDisplayFrameKind.Cart, _taking, null);
            }

            if (_tender is null)
            {
                return cart;
            }

            return Derive(cart, CustomerDisplayFrameKind.Tender, _tender, _tenderTradeIns);
        }
    }

    /// <summary>
    /// Shows (or, with null, clears) the tender screen over the cart.
    /// </summary>
    public void SetTender(CustomerDisplayTender? tender, CustomerDisplayTradeIns? tradeIns = null)
    {
        if (Equals(_tender, tender) && Equals(_tenderTradeIns, tradeIns))
        {
            return;
        }

        _tender = tender;
        // Clearing the tender also drops its trade-ins, so a later tender never inherits them.
        _tenderTradeIns = tender is null ? null : tradeIns;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows (or, with null, clears) the trade-in taking panel over the cart.</summary>
    public void SetTradeInTaking(CustomerDisplayTradeInTaking? taking)
    {
        if (Equals(_taking, taking))
        {
            return;
        }

        _taking = taking;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // A derived frame's facts are the cart frame, the kind, the variant and the trade-ins, the
    // objects compared by reference, so a repaint over the same parts reuses one frame rather
    // than copying the cart again.
    private sealed record DerivedFrame(
        CustomerDisplayFrame Base,
        CustomerDisplayFrameKind Kind,
        object? Part,
        object? TradeIn,
        CustomerDisplayFrame Frame);

    private CustomerDisplayFrame Derive(
        CustomerDisplayFrame cart, CustomerDisplayFrameKind kind, object part, object? tradeIn)
    {
        // Part and TradeIn are typed object, so == here compares references; an equal but distinct
        // tender instance makes a new derived frame.
        if (_derived is { } cached && ReferenceEquals(cached.Base, cart)
            && cached.Kind == kind && cached.Part == part && cached.TradeIn == tradeIn)
        {
            return cached.Frame;
        }

        CustomerDisplayFrame frame = part is CustomerDisplayTender t
            ? cart with { Kind = kind, Tender = t, TradeIns = tradeIn as CustomerDisplayTradeIns }
            : part is CustomerDisplayCompleted c
                ? cart with { Kind = kind, Completed = c, TradeIns = tradeIn as CustomerDisplayTradeIns }
                : part is CustomerDisplayTradeInTaking f
                    ? cart with { Kind = kind, TradeInTaking = f }
                    : cart;

        // Only the last derived frame is cached; alternating between two kinds rebuilds each time.
        _derived = new DerivedFrame(cart, kind, part, tradeIn, frame);
        return frame;
    }

    /// <summary>
    /// Holds the "sale complete" frame over the cart until the next sale's first item, clearing
    /// the tender and trade-in panels.  Null returns to the live cart mirror.
    /// </summary>
    public void SetCompleted(CustomerDisplayCompleted? completed, CustomerDisplayTradeIns? tradeIns = null)
    {
        // The tender check makes a repeat of the same completed state still clear a tender that is
        // up, instead of returning early.
        if (_tender is null && Equals(_completed, completed) && Equals(_completedTradeIns, tradeIns))
        {
            return;
        }

        _tender = null;
        _tenderTradeIns = null;
        _taking = null;
        _completed = completed;
        // Trade-ins are kept only alongside a receipt; clearing the receipt drops them.
        _completedTradeIns = completed is null ? null : tradeIns;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True while the "sale complete" screen is up.</summary>
    public bool IsShowingCompleted => _completed is not null;

    /// <summary>
    /// Re-pushes the unchanged cart.
    /// </summary>
    /// <remarks>
    /// Bumping the version defeats the cached cart projection, so the cart is projected again.
    /// </remarks>
    public void Refresh()
    {
        // Interlocked keeps the increment whole, since the version is also read with Volatile.Read
        // in CartFrame.
        Interlocked.Increment(ref _cartVersion);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private CustomerDisplayFrame CartFrame()
    {
        var businessName = _businessName();
        var mobile = MobileOfAttachedCustomer();
        var selected = _cart.SelectedLineIndex;
        // With no savings provider the savings are shown.
        var opts = _showMrpSavings?.Invoke() ?? true;
        var version = Volatile.Read(ref _cartVersion);

        // The cached projection is reused while the version, the selected slot, the business
        // name, the mobile number and the savings opt-in all still match.
        var projected = Volatile.Read(ref _projected);
        // Selection, name, mobile and the savings flag are compared as well as the version because
        // they can change without a cart Changed event.
        if (projected is not null && projected.Version == version && projected.Selected == selected
            && string.Equals(projected.Name, businessName, StringComparison.Ordinal)
            && string.Equals(projected.Mobile, mobile, StringComparison.Ordinal)
            && projected.MrpSavings == opts)
        {
            return projected.Frame;
        }

        var frame = CustomerDisplayProjector.ProjectCart(_cart, businessName, mobile, opts);
        // The projection is written before _lastCart, so _lastCart always holds the most recent
        // projected frame.
        Volatile.Write(ref _projected, new ProjectedCart(frame, version, selected, businessName, mobile, opts));
        _lastCart = frame;
        return frame;
    }

    private string MobileOfAttachedCustomer()
    {
        var uid = _cart.CustomerUid;
        if (uid == Guid.Empty || _customerMobile is null)
        {
            return string.Empty;
        }

        var lookup = Volatile.Read(ref _mobileLookup);
        if (lookup.Uid == uid)
        {
            return lookup.Mobile;
        }

        // One lookup per attached uid — a steady attachment does not re-read on every screen
        // change, and a provider miss is not re-read either.
        lock (_mobileGate)
        {
            // This uid has already been asked for and its answer has not landed, or the lookup
            // found nothing; either way the number stays blank and the lookup is not run again.
            if (_mobileRequested == uid)
            {
                return string.Empty;
            }

            // The request marker is set before the lookup starts, so Keep can refuse an answer for
            // a uid that is no longer the latest request.
            _mobileRequested = uid;
        }

        // Off-thread when the host gave us a scheduler; the frame shows a blank number until
        // the answer lands and a repaint is raised.
        var lookupMobile = _customerMobile;
        if (_scheduler is null)
        {
            // With no scheduler the lookup runs inline on the caller's thread and its result is
            // returned at once, so no extra repaint is needed.
            var mobile = ReadMobile(uid, lookupMobile);
            Keep(uid, mobile);
            return mobile;
        }

        _scheduler.Run(ct =>
        {
            var found = ReadMobile(uid, lookupMobile);
            // A repaint is raised only when this answer was kept, the coordinator is live, a
            // number was found and the same customer is still attached; a blank answer would
            // repaint identically.
            if (Keep(uid, found) && !_disposed && found.Length > 0 && _cart.CustomerUid == uid)
            {
                RaiseChangedOnOwner();
            }

            return Task.CompletedTask;
        });

        // The worker path always answers blank first; the number appears after the posted repaint.
        return string.Empty;
    }

    private static string ReadMobile(Guid uid, Func<Guid, string>? lookup)
    {
        try
        {
            // A null from the lookup becomes blank, and a throwing lookup also gives blank;
            // because the uid is already marked as requested, that failure is not retried for this
            // attachment.
            return lookup!(uid) ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    // The lookup answered for the latest request only: a later attachment moves the request
    // marker, so a straggler from an earlier uid must not overwrite the new one.
    private bool Keep(Guid uid, string mobile)
    {
        lock (_mobileGate)
        {
            if (_mobileRequested != uid)
            {
                return false;
            }

            Volatile.Write(ref _mobileLookup, new MobileLookup(uid, mobile));
            return true;
        }
    }

    // Changed handlers expect the owner thread, so a repaint raised from the worker is posted
    // to the owner's context when there is one.
    private void RaiseChangedOnOwner()
    {
        if (_owner is null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // Post queues the repaint asynchronously; a handler may run after Dispose, since
            // _disposed is checked only before posting.
            _owner.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
        }
    }

    /// <summary>
    /// Marks whether the POS sales screen is visible.  Moving to or from it repaints, which is
    /// what keeps the idle screen up while the cashier works elsewhere.
    /// </summary>
    public void SetOnSalesScreen(bool onSalesScreen)
    {
        // Repeat calls with the same value are ignored so handlers see one repaint per move.
        if (_onSalesScreen == onSalesScreen)
        {
            return;
        }

        _onSalesScreen = onSalesScreen;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hides or restores the cart mirror.</summary>
    public void ToggleMirroring()
    {
        _mirroring = !_mirroring;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnCartChanged(object? sender, EventArgs e)
    {
        // Every cart change moves the version, which invalidates the cached projection in
        // CartFrame.
        Interlocked.Increment(ref _cartVersion);
        // Captured before the empty-cart branch may clear _lastCart, so a cart that had a frame
        // and is now emptied still repaints to the idle screen.
        var hadFrame = _lastCart is not null;

        if (_cart.IsEmpty)
        {
            // An empty cart shows the sale again from its first item.
            _mirroring = true;

            // The last cart frame is kept while a tender or completed screen still draws over
            // it.  A completed receipt is released only by the next sale's first item (below),
            // never by clearing.
            if (_tender is null && _completed is null)
            {
                _lastCart = null;
            }
        }
        else if (_completed is not null)
        {
            _completed = null;
            _completedTradeIns = null;
            // The first item of the next sale releases the receipt and the old cart frame, so the
            // live cart is projected again.
            _lastCart = null;
        }

        // A change event with nothing on screen and nothing to show (e.g. a cart clear before
        // the screen has ever held a frame) stays silent.
        if (_cart.IsEmpty && !hadFrame && _tender is null && _completed is null)
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _disposed = true;
        // Unsubscribing stops cart repaints; _disposed stops a lookup still in flight from raising
        // one.
        _cart.Changed -= OnCartChanged;
    }

    // The last projection's frame, keyed by the inputs that produced it: the cart's version
    // (bumped in OnCartChanged on every change), the selected slot, the business name, the
    // mobile number and the savings opt-in.  A frame whose key has moved is re-projected.
    private sealed record ProjectedCart(
        CustomerDisplayFrame Frame, int Version, int Selected, string Name, string Mobile,
        bool MrpSavings);

    // The result of one attached customer's mobile lookup, tagged with the uid it was read for.
    private sealed record MobileLookup(Guid Uid, string Mobile);
}
