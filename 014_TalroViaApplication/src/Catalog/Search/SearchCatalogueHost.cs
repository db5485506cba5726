using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Catalog.Search;

public sealed class SearchCatalogueHost : ISearchCatalogueHost, IDisposable
{
	public static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(30);
	public static readonly TimeSpan FirstBuildDelay = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan PopularityMaximumAge = TimeSpan.FromHours(24);
	public const int PopularityDays = 90;
	public static readonly TimeSpan FilterRetryAfter = TimeSpan.FromSeconds(30);
	private const string LogArea = "catalogue.search";
	private static readonly IReadOnlyDictionary<Guid, int> NoPopularity = new Dictionary<Guid, int>();

	private sealed record FilterSnapshot(long Generation, FindFilterIndex Index);

	private readonly ISearchCatalogueSource source;
	private readonly SearchTermsChanged changed;
	private readonly TimeProvider time;
	private readonly ILog log;
	private readonly Func<FindFilterIndex>? readFindFilters;
	private readonly Lock gate = new();
	private readonly Lock filterGate = new();
	private ProductSearchCatalogue? current;
	private FilterSnapshot? findFilters;
	private long filterFailedGeneration = -1;
	private long catalogueGeneration;
	private bool filterBuildQueued;
	private long filterFailedAt;
	private bool filterRequestPending;
	private ITimer? timer;
	private ITimer? filterTimer;
	private bool started;
	private bool disposed;
	private bool building;
	private bool wanted;
	private bool behind;
	private long firstWantedAt;
	private long lastChangeAt;
	private long requestNumber;
	private long buildNumber;
	private IReadOnlyDictionary<Guid, int>? popularity;
	private long popularityReadAt;

	public SearchCatalogueHost(ISearchCatalogueSource source, SearchTermsChanged changed, TimeProvider time,
		ILog log, Func<FindFilterIndex>? findFilters = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(changed);
		ArgumentNullException.ThrowIfNull(time);
		ArgumentNullException.ThrowIfNull(log);
		this.source = source;
		this.changed = changed;
		this.time = time;
		this.log = log;
		readFindFilters = findFilters;
	}

	public ProductSearchCatalogue? Current => Volatile.Read(ref current);

	/// <summary>The Find filter options, once built. Built off the calling thread — first read returns
	/// the empty index. Checks the snapshot generation lock-free on every read.</summary>
	public FindFilterIndex FindFilters
	{
		get
		{
			var snapshot = Volatile.Read(ref findFilters);
			if (readFindFilters is null) return FindFilterIndex.Empty;
			// A snapshot only counts as current when it was built against the latest catalogue
			// generation.
			if (snapshot is not null && snapshot.Generation == Volatile.Read(ref catalogueGeneration)) return snapshot.Index;
			RequestFilterBuild();
			// A stale snapshot is still returned while the rebuild runs, so readers never wait.
			return snapshot?.Index ?? FindFilterIndex.Empty;
		}
	}

	/// <summary>Raised once a build publishes a brand-new snapshot.</summary>
	public event EventHandler? FindFiltersPublished;

	public void RetryFilterBuild()
	{
		using (gate.EnterScope())
		{
			// Clearing the failed generation lets the next read request a build before the
			// 30-second retry period ends.
			filterFailedGeneration = -1;
		}
	}

	/// <summary>Synchronous filter read for callers already on a search: the persisted catalogue
	/// is current whenever the catalogue exists.</summary>
	public FindFilterIndex FindFiltersForSearch()
	{
		var snapshot = Volatile.Read(ref findFilters);
		if (readFindFilters is null) return FindFilterIndex.Empty;
		if (snapshot is not null)
		{
			if (snapshot.Generation != Volatile.Read(ref catalogueGeneration)) RequestFilterBuild();
			return snapshot.Index;
		}
		using (gate.EnterScope())
		{
			// With no snapshot yet, the filters are built on the caller's thread, but only once a
			// catalogue exists and no recent failure blocks it.
			if (disposed || !started || current is null || FilterFailureHolds()) return FindFilterIndex.Empty;
		}
		return BuildFilters() ?? FindFilterIndex.Empty;
	}

	/// <summary>True while a rebuild is owed, running, or due. Read lock-free for the menu warning.</summary>
	public bool IsBehind => Volatile.Read(ref behind);

	public void Start()
	{
		using (gate.EnterScope())
		{
			if (started || disposed) return;
			started = true;
			wanted = true;
			firstWantedAt = time.GetTimestamp();
			lastChangeAt = firstWantedAt;
			changed.Raised += OnChanged;
			// The first build is due after FirstBuildDelay even without any edit, because wanted
			// is set above.
			timer = time.CreateTimer(
				static state => ((SearchCatalogueHost)state!).OnTimer(),
				this,
				FirstBuildDelay,
				Timeout.InfiniteTimeSpan);
		}
	}

	public void Dispose()
	{
		ITimer? pending;
		ITimer? pendingFilter;
		using (gate.EnterScope())
		{
			if (disposed) return;
			disposed = true;
			wanted = false;
			pending = timer;
			timer = null;
			pendingFilter = filterTimer;
			filterTimer = null;
		}
		// Unsubscribing and disposing timers happen outside the lock; disposed already stops every
		// handler.
		changed.Raised -= OnChanged;
		pending?.Dispose();
		pendingFilter?.Dispose();
	}

	/// <summary>Trigger an immediate rebuild. Used by tests; safe to call once Start has been called.</summary>
	public void RebuildNow()
	{
		// Diagnostic catch-all — a rebuild request must never throw to the caller.
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || !started) return;
				var now = time.GetTimestamp();
				requestNumber++;
				behind = true;
				lastChangeAt = now;
				if (!wanted)
				{
					wanted = true;
					firstWantedAt = now;
				}
				if (!building) timer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
			}
		}
		catch (Exception exception) { Report("rebuild_now_failed", exception, -1, -1); }
	}

	private void OnChanged(object? sender, EventArgs e)
	{
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || !started) return;
				var now = time.GetTimestamp();
				requestNumber++;
				lastChangeAt = now;
				if (!wanted)
				{
					wanted = true;
					firstWantedAt = now;
				}
				// A build in flight always ends with a re-check, and debt means a rebuild is running or owed.
				if (!building && !behind) timer?.Change(DueAt(now), Timeout.InfiniteTimeSpan);
				behind = true;
			}
		}
		catch (Exception exception) { Report("signal_failed", exception, -1, -1); }
	}

	private TimeSpan DueAt(long now)
	{
		// Remaining time to each deadline; the earlier one wins. Example: last change 0.5s ago and
		// first request 29s ago gives quiet 1.5s and ceiling 1s, so the timer fires in 1s.
		var quiet = QuietWindow - time.GetElapsedTime(lastChangeAt, now);
		var ceiling = Ceiling - time.GetElapsedTime(firstWantedAt, now);
		var due = quiet < ceiling ? quiet : ceiling;
		// A deadline already past fires at once instead of passing a negative due time to the
		// timer.
		return due < TimeSpan.Zero ? TimeSpan.Zero : due;
	}

	private void OnTimer()
	{
		var buildingNow = false;
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || building || !wanted) return;
				building = true;
				wanted = false;
				buildingNow = true;
				// Everything signalled before this point is inside this build, unless the signal
				// landed in the read itself — in which case a successor is scheduled and lands current.
				buildNumber = requestNumber;
			}
			Build();
		}
		catch (Exception exception)
		{
			Report("timer_failed", exception, -1, -1);
			// Only a pass that claimed the build must release it; an early exception would
			// otherwise clear another pass's flag.
			if (buildingNow) EndBuild(null);
		}
	}

	private void Build()
	{
		var started = time.GetTimestamp();
		var read = -1;
		var states = -1;
		ProductSearchCatalogue? built = null;
		// Diagnostic catch-all — a failed build must not kill the host; the catalogue stays stale until the next build works.
		try
		{
			var names = WithPackTerms(source.ReadNameTerms());
			read = names.Count;
			var productStates = source.ReadProductStates();
			states = productStates.Count;
			built = ProductSearchCatalogue.Build(new SearchCatalogueInput(
				names,
				productStates,
				PopularityForBuild()));
		}
		catch (Exception exception) { Report("build_failed", exception, read, states); }

		// EndBuild runs even when the build failed, so building is cleared and any pending request
		// is rescheduled.
		EndBuild(built);
		if (built is not null && log.IsEnabled(LogLevel.Debug))
		{
			log.Write(LogLevel.Debug, LogArea, "build_completed", [
				LogField.Number("terms", read),
				LogField.Number("products", states),
				LogField.Number("words", built.WordCount),
				LogField.Number("elapsed_ms", (long)time.GetElapsedTime(started).TotalMilliseconds),
			]);
		}
	}

	private IReadOnlyList<SearchTermRow> WithPackTerms(IReadOnlyList<SearchTermRow> names)
	{
		// Pack strength is catalogue data, not persisted product data: a component edit needs no name edit.
		try
		{
			var packs = source.ReadPackTerms();
			// An empty pack list reuses the name list as it is instead of copying it.
			return packs.Count == 0 ? names : [.. names, .. packs];
		}
		catch (Exception exception)
		{
			Report("pack_terms_failed", exception, names.Count, -1);
			// A pack read failure still lets the build go on with name terms alone.
			return names;
		}
	}

	/// <summary>Fire-and-forget filter build for Find filter reads. Never onto a search's keystroke path.</summary>
	private void RequestFilterBuild()
	{
		// Diagnostic catch-all — a failed request must not disturb the caller.
		try
		{
			using (gate.EnterScope())
			{
				if (disposed || !started) return;
				if (current is null)
				{
					// Remembered until the first catalogue publishes, which then arms the filter
					// build.
					filterRequestPending = true;
					return;
				}
				ArmFilterBuildLocked();
			}
		}
		catch (Exception exception) { Report("find_filters_request_failed", exception, -1, -1); }
	}

	/// <summary>Schedules one filter timer pass. The gate must be held; never blocks the caller.</summary>
	private void ArmFilterBuildLocked()
	{
		// filterBuildQueued keeps repeated reads to a single queued timer pass.
		if (disposed || !started || filterBuildQueued || FilterFailureHolds()) return;
		filterBuildQueued = true;
		if (filterTimer is null)
			filterTimer = time.CreateTimer(state => ((SearchCatalogueHost)state!).OnFilterTimer(), this,
				TimeSpan.Zero, Timeout.InfiniteTimeSpan);
		else filterTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
	}

	/// <summary>True while a failed generation is inside the automatic retry period. The gate must be held.</summary>
	private bool FilterFailureHolds() =>
		filterFailedGeneration == catalogueGeneration
		&& time.GetElapsedTime(filterFailedAt) < FilterRetryAfter;

	private void OnFilterTimer()
	{
		// Diagnostic catch-all — a failed build must not kill the filter timer.
		try { BuildFilters(); }
		catch (Exception exception) { Report("find_filters_timer_failed", exception, -1, -1); }
		finally
		{
			using (gate.EnterScope())
			{
				// Cleared after the pass, even on failure, so later reads can queue another one.
				filterBuildQueued = false;
			}
		}
	}

	/// <summary>Builds the Find filter index. Safe to call from any thread; never overlaps a timer-driven build.</summary>
	private FindFilterIndex? BuildFilters()
	{
		var snapshotPublished = false;
		var built = BuildFiltersSerialised(out snapshotPublished);
		// The event is raised outside both locks so handlers cannot deadlock against the host.
		if (snapshotPublished) RaiseFindFiltersPublished();
		return built;
	}

	private void RaiseFindFiltersPublished()
	{
		try { FindFiltersPublished?.Invoke(this, EventArgs.Empty); }
		catch (Exception exception) { Report("find_filters_published_handler_failed", exception, -1, -1); }
	}

	/// <summary>Serialised by filterGate. Under gate: snapshot generation, then one Volatile.Read of the published snapshot.</summary>
	private FindFilterIndex? BuildFiltersSerialised(out bool published)
	{
		published = false;
		// filterGate lets only one filter read run at a time; gate is taken only briefly so the
		// catalogue timer is never held up by a slow read.
		using (filterGate.EnterScope())
		{
			long generation;
			using (gate.EnterScope())
			{
				if (disposed) return null;
				generation = catalogueGeneration;
			}

			var existing = Volatile.Read(ref findFilters);
			// A caller that waited on filterGate gets the snapshot the previous holder just
			// published instead of reading again.
			if (existing is not null && existing.Generation == generation) return existing.Index;

			// Diagnostic catch-all — a failed read simply leaves the filters empty until the next one.
			try
			{
				var index = readFindFilters!();
				using (gate.EnterScope())
				{
					// A dispose during the read drops the result rather than publishing after
					// shutdown.
					if (disposed) return null;
					Volatile.Write(ref findFilters, new FilterSnapshot(generation, index));
				}
				published = true;
				return index;
			}
			catch (Exception exception)
			{
				Report("find_filters_failed", exception, -1, -1);
				// No snapshot is published and the catalogue generation is unchanged, so readers
				// simply keep the already-published filter lists until the retry period ends.
				using (gate.EnterScope())
				{
					// Tied to the generation, so a new catalogue lifts the block right away.
					filterFailedGeneration = generation;
					filterFailedAt = time.GetTimestamp();
				}
				return null;
			}
		}
	}

	private void EndBuild(ProductSearchCatalogue? built)
	{
		using (gate.EnterScope())
		{
			building = false;
			if (disposed) return;
			if (built is not null)
			{
				Volatile.Write(ref current, built);
				// Bumping the generation makes every published filter snapshot stale, so the next
				// filter read asks for a rebuild.
				Volatile.Write(ref catalogueGeneration, catalogueGeneration + 1);
				// Find queries asked before any catalogue existed get their filter build now.
				if (filterRequestPending)
				{
					filterRequestPending = false;
					ArmFilterBuildLocked();
				}
			}
			// Only a build that began after the last rebuild request clears the debt.
			if (buildNumber == requestNumber) Volatile.Write(ref behind, false);
			if (!wanted) return;
			var pending = timer;
			if (pending is null) return;
			pending.Change(
				behind ? TimeSpan.Zero : DueAt(time.GetTimestamp()),
				Timeout.InfiniteTimeSpan);
		}
	}

	private IReadOnlyDictionary<Guid, int> PopularityForBuild()
	{
		IReadOnlyDictionary<Guid, int>? previous;
		var readAt = 0L;
		using (gate.EnterScope())
		{
			previous = popularity;
			readAt = popularityReadAt;
		}
		// Popularity is read again at most once every 24 hours; builds in between reuse the cached
		// map.
		if (previous is not null && time.GetElapsedTime(readAt) < PopularityMaximumAge) return previous;
		try
		{
			var fresh = source.ReadPopularity(PopularityDays);
			using (gate.EnterScope())
			{
				popularity = fresh;
				popularityReadAt = time.GetTimestamp();
			}
			return fresh;
		}
		catch (Exception exception)
		{
			Report("popularity_failed", exception, -1, -1);
			// On failure the last good map is kept, or every product gets no popularity if none
			// was ever read.
			return previous ?? NoPopularity;
		}
	}

	private void Report(string name, Exception exception, int terms, int products) =>
		log.Write(LogLevel.Error, LogArea, name, [
			LogField.Text("exception", exception.GetType().Name),
			LogField.Text("message", exception.Message),
			LogField.Number("terms", terms),
			LogField.Number("products", products),
		]);
}
