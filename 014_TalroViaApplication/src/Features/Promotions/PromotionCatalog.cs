using TalroVia.Application.Sales;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

/// <summary>One row of a catalogue query: a promotion together with the id
/// of a product it applies to.
/// </summary>
[EditionFeature(Feature.Promotions)]
public readonly record struct PromotedProduct(Guid ProductUid, Promotion Promotion);

/// <summary>The shell's in-memory promotion catalogue, built from the
/// active promotion set by a single-flight debounced timer. Lookups read
/// the current snapshot without taking the gate.
/// </summary>
/// <remarks>
/// <para>New rows land with the next successful build. On
/// a calendar turnover the already built day remains visible to resolve
/// those rows; the first successful post-turnover build replaces the
/// whole snapshot. At most one day-changed build is requested per loaded
/// snapshot.</para>
/// </remarks>
[EditionFeature(Feature.Promotions)]
public sealed class PromotionCatalogue : IPromotionLookup, IPromotionChangeSignal, IDisposable
{
	/// <summary>The debounce window after the last change signal before the
	/// catalogue reloads — a restore or sync of thousands of rows reloads
	/// once, not per row.</summary>
	public static readonly TimeSpan QuietWindow = TimeSpan.FromMilliseconds(250);

	/// <summary>The delay after <see cref="Start"/> before the first timer
	/// build.
	/// </summary>
	public static readonly TimeSpan FirstBuildDelay = TimeSpan.FromSeconds(2);

	private const string LogArea = "promotions.catalogue";

	private readonly IPromotedProductSource source;
	private readonly Func<DateOnly> businessDay;
	private readonly TimeProvider time;
	private readonly ILog log;

	private readonly Lock gate = new();
	private ITimer? timer;
	private bool started;
	private bool disposed;
	/// <summary>True while a build runs; a signal meanwhile re-arms the
	/// debounce after it ends instead of starting an overlapping build.
	/// </summary>
	private bool building;
	/// <summary>A change signal arrived that the latest build may not reflect.</summary>
	private bool wanted;
	public PromotionCatalogue(IPromotedProductSource source, Func<DateOnly> businessDay, TimeProvider time, ILog log)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(businessDay);
		ArgumentNullException.ThrowIfNull(time);
		ArgumentNullException.ThrowIfNull(log);
		this.source = source;
		this.businessDay = businessDay;
		this.time = time;
		this.log = log;
	}
	/// <summary>
	/// Volatile so lock-free lookups see a fully built snapshot as soon as EndBuild assigns it.
	/// </summary>
	private volatile Snapshot current = None;
	private volatile int turnoverRequested;

	/// <summary>How many distinct products the loaded snapshot holds — the
	/// GUI's growth guard and a diagnostic datum.</summary>
	public int ProductCount => current.ByProduct.Count;

	/// <summary>The business day the loaded snapshot was built for — the
	/// readiness status reports its turnover freshness from this.</summary>
	public DateOnly BuiltFor => current.BuiltFor;

	/// <summary>
	/// Returns null when the product has no promotion running on the day.
	/// </summary>
	public LinePromotion? Resolve(Guid productUid, DateOnly businessDay) =>
		ResolveCore(productUid, businessDay, narrowByUnit: false, unitCondition: null);

	/// <summary>
	/// A null condition is passed through to the mask check as is.
	/// </summary>
	public LinePromotion? ResolveForUnit(Guid productUid, DateOnly businessDay, DeviceCondition? unitCondition) =>
		ResolveCore(productUid, businessDay, narrowByUnit: true, unitCondition);

	/// <remarks>Picks one winner among the product's promotions running on
	/// <paramref name="businessDay"/>, optionally narrowed to those admitting
	/// the unit's condition. A day past the built one requests a turnover
	/// build; until it lands the loaded snapshot still answers.
	/// </remarks>
	private LinePromotion? ResolveCore(Guid productUid, DateOnly businessDay, bool narrowByUnit, DeviceCondition? unitCondition)
	{
		// Read once so the day check and the lookup see the same snapshot even if a build swaps it
		// meanwhile.
		var snapshot = current;
		// The MinValue guard keeps the empty pre-build snapshot from asking for a turnover build
		// on every lookup before the first build lands.
		if (businessDay > snapshot.BuiltFor && snapshot.BuiltFor > DateOnly.MinValue)
		{
			RequestTurnoverBuild();
		}
		if (!snapshot.ByProduct.TryGetValue(productUid, out var promotions))
		{
			return null;
		}
		Promotion? chosen = null;
		foreach (var promotion in promotions)
		{
			if (promotion.RunsOn(businessDay)
				&& (!narrowByUnit || promotion.AppliesToUnit(unitCondition))
				&& (chosen is null || Outranks(promotion, chosen)))
			{
				chosen = promotion;
			}
		}
		return chosen?.ToLine();
	}

	/// <summary>Called by mutations that changed a promotion or any of its
	/// inventory lines, after the commit. Waits out the quiet
	/// window; during a build the running build re-arms it. A disposed
	/// instance and one not yet started ignore it.</summary>
	public void PromotionsChanged()
	{
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || !started)
				{
					return;
				}
				wanted = true;
				if (!building)
				{
					// Each signal pushes the due time out again, so a burst of signals yields one
					// build after the last one.
					timer?.Change(QuietWindow, Timeout.InfiniteTimeSpan);
				}
			}
		}
		catch (Exception e)
		{
			Report("signal_failed", e);
		}
	}

	/// <summary>The boot hook: arms the first timer build after
	/// <see cref="FirstBuildDelay"/>.</summary>
	public void Start()
	{
		using (gate.EnterScope())
		{
			if (started || disposed)
			{
				return;
			}
			// The first timer fire always builds.
			wanted = true;
			// One-shot timer: period is infinite and each fire is re-armed explicitly by a signal
			// or by EndBuild.
			timer = time.CreateTimer(
				static state => ((PromotionCatalogue)state!).OnTimer(), state: this,
				dueTime: FirstBuildDelay, period: Timeout.InfiniteTimeSpan);
			// Set last inside the gate, so a signal never sees started without a timer to re-arm.
			started = true; // Published last: a racing Signal waits on the gate.
		}
	}

	/// <summary>Builds the catalogue synchronously on the caller's thread.</summary>
	public void RebuildNow()
	{
		// Runs outside the gate and does not set building, so it may overlap a timer build;
		// whichever publishes last wins.
		var day = businessDay();
		var rows = source.ReadActive(day);
		current = Snapshot.Of(day, rows);
	}

	public void Dispose()
	{
		ITimer? t;
		using (gate.EnterScope())
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			wanted = false;
			t = timer;
			timer = null;
		}
		// Disposed outside the gate so a callback blocked on the gate is not waited on while
		// holding it.
		t?.Dispose();
	}

	/// <summary>The winner among promotions for one product: the bigger
	/// percentage wins, then the bigger amount, then the lower
	/// <c>promotion_uid</c>, never the one sorted first by
	/// name.</summary>
	private static bool Outranks(Promotion candidate, Promotion chosen)
	{
		if (candidate.ScaledPercentage != chosen.ScaledPercentage)
		{
			return candidate.ScaledPercentage > chosen.ScaledPercentage;
		}
		// A promotion without an amount ranks as zero here, so a percentage promotion with no
		// amount never outranks an amount promotion at equal percentage.
		var candidateAmount = candidate.AmountPerUnit?.ScaledUnits ?? 0;
		var chosenAmount = chosen.AmountPerUnit?.ScaledUnits ?? 0;
		if (candidateAmount != chosenAmount)
		{
			return candidateAmount > chosenAmount;
		}
		// Final tie-break on the uid keeps the winner independent of the order rows arrived in the
		// snapshot's array.
		return candidate.Uid.CompareTo(chosen.Uid) < 0;
	}

	/// <summary>Marks the already-loaded day as stale and requests one
	/// rebuild. It does not change the sale-time filter: the old snapshot
	/// still resolves until the build succeeds.</summary>
	private void RequestTurnoverBuild()
	{
		// Only the first lookup past the built day signals; EndBuild clears the flag when a build
		// succeeds, so a failed build leaves it set and later lookups never request another one.
		if (Interlocked.Exchange(ref turnoverRequested, 1) != 0)
		{
			return;
		}
		PromotionsChanged();
	}

	/// <summary>The single-flight timer callback, on the pool thread.
	/// Bails silently when another build is running — that build re-arms
	/// the debounce on its way out.
	/// </summary>
	private void OnTimer()
	{
		// Tells the catch whether this call set building; without it, a throw before the gate was
		// taken would clear another build's flag.
		var started = false;
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || building || !wanted)
				{
					return;
				}
				building = true;
				// Cleared before the build reads, so a signal arriving during the read sets it
				// again and EndBuild re-arms the debounce.
				wanted = false;
				started = true;
			}
			Build();
		}
		catch (Exception e)
		{
			Report("timer_failed", e);
			// A build that never reached EndBuild must not leave `building`
			// set forever — every later signal would no-op.
			if (started)
			{
				// Reached only when Build itself threw past its own catch, so the snapshot is kept
				// and any pending signal still re-arms.
				EndBuild(built: null);
			}
		}
	}

	/// <summary>One build: rows → snapshot → swap. A failed read
	/// keeps the previous snapshot and reports the fault.</summary>
	private void Build()
	{
		var started = time.GetTimestamp();
		Snapshot? built = null;
		try
		{
			var day = businessDay();
			var rows = source.ReadActive(day);
			built = Snapshot.Of(day, rows);
		}
		catch (Exception e)
		{
			// A transient read fault (lock wait, disk I/O) leaves the last
			// snapshot active; the next change signal rebuilds.
			Report("build_failed", e);
		}
		EndBuild(built);
		// The log runs after EndBuild so logging cost does not delay the swap or hold the gate.
		if (built is not null && log.IsEnabled(LogLevel.Debug))
		{
			log.Write(LogLevel.Debug, LogArea, "build_completed", [
				LogField.Number("products", built.ByProduct.Count),
				LogField.Number("elapsed_ms", (long)time.GetElapsedTime(started).TotalMilliseconds),
			]);
		}
	}

	/// <summary>Publishes the build and, when a signal arrived meanwhile,
	/// re-arms the debounce. A failed build keeps the previous snapshot.
	/// </summary>
	private void EndBuild(Snapshot? built)
	{
		using (gate.EnterScope())
		{
			// Cleared before the disposed check so a build that ends after Dispose still leaves
			// the flag consistent.
			building = false;
			if (disposed)
			{
				return;
			}
			if (built is not null)
			{
				current = built;
				// Reset only on a published build, allowing the next day's turnover to request its
				// own build.
				turnoverRequested = 0;
			}
			if (wanted)
			{
				// Re-arm the debounce here, timer callback path (on the
				// pool side). Dispose may already have cleared the timer, in
				// which case there is nothing left to re-arm.
				var t = timer;
				if (t is null)
				{
					return;
				}
				t.Change(QuietWindow, Timeout.InfiniteTimeSpan);
			}
		}
	}

	private void Report(string name, Exception exception)
	{
		log.Write(LogLevel.Error, LogArea, name, [
			LogField.Text("exception", exception.GetType().Name),
			LogField.Text("message", exception.Message),
		]);
	}

	/// <summary>One immutable map: every product with its non-expired
	/// active promotions, ready for lock-free lookups.
	/// </summary>
	private sealed class Snapshot(DateOnly builtFor, IReadOnlyDictionary<Guid, Promotion[]> byProduct)
	{
		internal DateOnly BuiltFor { get; } = builtFor;
		internal IReadOnlyDictionary<Guid, Promotion[]> ByProduct { get; } = byProduct;

		/// <summary>Built from the rows' *non-expired*, active subset, so a
		/// stopped or draft promotion can never feed its discount into a
		/// sale.
		/// </summary>
		internal static Snapshot Of(DateOnly day, IReadOnlyList<PromotedProduct> rows)
		{
			var grouped = new Dictionary<Guid, List<Promotion>>();
			foreach (var row in rows)
			{
				// Rows already past their end date or not active are dropped at build time; RunsOn
				// still checks the start date and state per lookup.
				if (row.Promotion.EndsOn >= day && row.Promotion.State is PromotionState.Active)
				{
					if (!grouped.TryGetValue(row.ProductUid, out var list))
					{
						list = [];
						grouped[row.ProductUid] = list;
					}
					list.Add(row.Promotion);
				}
			}
			var map = new Dictionary<Guid, Promotion[]>(grouped.Count);
			foreach (var (product, list) in grouped)
			{
				// Copied to arrays so the published snapshot holds no list a later build could
				// still add to.
				map[product] = [.. list];
			}
			return new Snapshot(day, map);
		}
	}

	/// <summary>No built day; no promotions. Lookups answer "no promotion"
	/// until the first build lands.</summary>
	private static readonly Snapshot None = new(DateOnly.MinValue, new Dictionary<Guid, Promotion[]>());
}
