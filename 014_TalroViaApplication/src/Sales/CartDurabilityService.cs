namespace TalroVia.Application.Sales;

/// <summary>
/// Carts that survive interruptions, and a confirmation the cashier can trust.
///
/// <para>The service subscribes to the cart's change signal and writes what it sees to the local
/// store. <see cref="CompletedWrites"/> steps when a write completes, so the screen can tell when
/// the lines are, locally, durable. After an interruption the register comes back from the
/// store.</para>
///
/// <para>Durability means the local write, not the printer or the network.</para>
/// </summary>
public sealed class CartDurabilityService : IDisposable
{
  private readonly ICartStateWriter writer;
  private readonly Action<Exception> onFailure;
  /// <summary>
  /// Guards pending, writing, disposed and CompletedWrites, which the cart's thread and write
  /// continuations both touch.
  /// </summary>
  private readonly Lock gate = new();
  /// <summary>
  /// Lets one save reach the store at a time, so saves land in the order they were started.
  /// </summary>
  private readonly SemaphoreSlim saves = new(1, 1);

  private ISalesCart? attached;
  private Func<CartStateProjection>? capture;
  private CartStateProjection? pending;
  private bool writing;
  private bool disposed;

  public CartDurabilityService(ICartStateWriter writer, Action<Exception> onFailure)
  {
    ArgumentNullException.ThrowIfNull(writer);
    ArgumentNullException.ThrowIfNull(onFailure);
    this.writer = writer;
    this.onFailure = onFailure;
  }

  /// <summary>
  /// Writes that have reached the store.
  /// </summary>
  public long CompletedWrites { get; private set; }

  /// <summary>
  /// Couples the cart to the store, with the projection that captures its state.
  /// </summary>
  public void Attach(ISalesCart cart, Func<CartStateProjection> project)
  {
    ArgumentNullException.ThrowIfNull(cart);
    ArgumentNullException.ThrowIfNull(project);
    ObjectDisposedException.ThrowIf(disposed, this);

    // One cart per service; a second Attach throws rather than replacing the first subscription.
    if (attached is not null)
    {
      throw new InvalidOperationException(
        "A cart is already attached. Two carts sharing one durability service would write " +
        "over each other's rows, and the cashier would be told both were safe.");
    }

    attached = cart;
    capture = project;
    cart.Changed += OnCartChanged;
  }

  /// <summary>
  /// Forces a write of the cart as it stands.
  /// </summary>
  public async Task FlushAsync(CancellationToken cancellationToken = default)
  {
    ObjectDisposedException.ThrowIf(disposed, this);
    var project = capture;
    if (project is null)
    {
      return;
    }

    // Captured before pending is cleared, so the forced write carries a state at least as new as
    // anything queued.
    var projection = project();

    lock (gate)
    {
      pending = null; // the caller is already carrying this state; queued work would only
                      // rewrite what is about to be written again.
    }

    // This write waits for any background write already in flight, and an exception here
    // reaches the caller instead of onFailure.
    await SaveInOrderAsync(projection, cancellationToken).ConfigureAwait(false);
    lock (gate)
    {
      CompletedWrites++;
    }
  }

  /// <summary>
  /// Detaches without flushing.
  /// </summary>
  public void Detach()
  {
    if (attached is not null)
    {
      attached.Changed -= OnCartChanged;
      attached = null;
    }

    capture = null;
    lock (gate)
    {
      pending = null;
    }
  }

  public void Dispose()
  {
    if (disposed)
    {
      return;
    }

    disposed = true;
    // The disposed flag is set first, so a continuation still in flight sees it and stops the
    // chain.
    Detach();
  }

  /// <summary>
  /// Runs on the cart's thread. Capturing here makes the write a snapshot of this change and not
  /// of a later one.
  /// </summary>
  private void OnCartChanged(object? sender, EventArgs e)
  {
    var project = capture;
    if (project is null)
    {
      return;
    }

    CartStateProjection snapshot;
    try
    {
      // A throwing projection goes to onFailure; the exception never reaches the cart's Changed
      // raiser.
      snapshot = project();
    }
    catch (Exception exception)
    {
      Fail(exception);
      return;
    }

    bool startWrite;
    lock (gate)
    {
      if (disposed)
      {
        return;
      }

      // Coalesce: only the newest state is written. A cashier hitting keys quickly is not
      // asking for one write per keystroke.
      pending = snapshot;
      // Only the caller that finds no write running starts one; later changes just replace pending
      // and are picked up when that write finishes.
      startWrite = !writing;
      writing = true;
    }

    if (startWrite)
    {
      Write();
    }
  }

  private void Write()
  {
    CartStateProjection? projection;
    lock (gate)
    {
      projection = pending;
      pending = null;
      // Clearing writing here lets the next change start a fresh chain.
      if (projection is null || disposed)
      {
        writing = false;
        return;
      }
    }

    SaveInOrderAsync(projection, CancellationToken.None)
      .ContinueWith(
        static (completed, state) =>
        {
          var self = (CartDurabilityService)state!;
          // A faulted save drops pending and ends the chain; the next cart change starts writing
          // again.
          if (completed.IsFaulted)
          {
            self.Fail(completed.Exception!);
            return;
          }

          bool more;
          lock (self.gate)
          {
            self.CompletedWrites++;
            // With three quick changes, the first is written, the second is overwritten by the
            // third, and the third is written next: two writes, CompletedWrites +2.
            more = self.pending is not null && !self.disposed;
            self.writing = more;
          }

          if (more)
          {
            self.Write();
          }
        },
        this,
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
  }

  private async Task SaveInOrderAsync(CartStateProjection projection, CancellationToken cancellationToken)
  {
    await saves.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await writer.SaveAsync(projection, cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      saves.Release();
    }
  }

  private void Fail(Exception exception)
  {
    lock (gate)
    {
      // Both cleared so a later change can restart writing instead of waiting on a chain that has
      // ended.
      writing = false;
      pending = null;
    }

    onFailure(exception);
  }
}
