using TalroVia.Application.Sync;
using TalroVia.Core.Time;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The terminal-confidence state a figure is read against.
/// </summary>
/// <remarks>
/// This is <b>not</b> a qualifier hung off an already-drawn number. A
/// report builder reads consistent data (a per-figure <c>*Qualified</c> push
/// overload) or it does not — it never surpasses itself — so the confidence
/// state is carried to the builder <b>before</b> it reads, and every figure
/// it produces is computed &quot;as confidently as it can be known&quot;.
/// The reader does not draw the figure and then annotate it after the fact;
/// the figure already knows how sure it is.
///
/// That is the shape the contract asks for — &quot;data must surpass
/// itself&quot; — and it is the only shape that can survive the
/// additivity properties. Sales are additive and gross profit is additive,
/// so &quot;too-low&quot; sales imply &quot;too-low&quot; gross profit and the
/// two stay consistent if, and only if, both were produced under the same
/// qualification. A number that carried no qualifier would let a purely
/// local figure present itself as whole, which is the one thing the contract
/// says must not happen. A built report is built whole, so a reader
/// must not learn of its incompleteness afterwards.
///
/// <para>Each figure therefore gets its own push overload
/// (<c>TopEntityRow.*Qualified</c>) that demotes its own measure on &lt; 100% —
/// it never recomputes a sibling (the forbidden SUM). At 100% each overload
/// is contractually byte-identical to its unqualified twin, so a fully
/// terminal tenant's report equals its false-state account exactly.</para>
/// </remarks>
public readonly record struct DataFreshness(int TerminalsKnown, int TerminalsOutstanding)
{
    /// <summary>
    /// Every branch terminal has been heard, so the figures are as complete
    /// as this branch's live data can make them.
    /// </summary>
    public static DataFreshness SingleTerminal =>
        new(TerminalsKnown: 1, TerminalsOutstanding: 0) { Seeding = BranchSeeding.Complete };

    /// <summary>
    /// Whether some expected terminal has not yet reported, so the figures
    /// cover less than the whole branch and the live report must say so.
    /// </summary>
    public bool MayBeIncomplete => TerminalsOutstanding > 0;

    /// <summary>
    /// The respected service's per-terminal hydrate state for the interval
    /// being read, or the default state when no seeding signal has been
    /// wired.
    /// </summary>
    /// <remarks>
    /// Every figure is built on the terminal's live data, and a
    /// terminal still hydrating has replayed only part of its branch, so a
    /// report drawn then is a true figure of a partial history. When a
    /// terminal's state cannot be read the figures must be <i>marked</i>
    /// incomplete rather than presented as whole — the flag is withheld, and
    /// the report reader labels the figure as partial. That is the only
    /// honest rendering short of arbitration, which is a recorded deferral.
    /// </remarks>
    public BranchSeeding Seeding { get; init; }

    /// <summary>
    /// Whether it is honest to render the as-of clock for a report at all.
    /// </summary>
    public bool MayShowAsOfTime => Seeding.MayShowAsOfTime;

    /// <summary>
    /// The instant the report's local clocks are evaluated at.
    /// </summary>
    /// <remarks>
    /// Supplied by the host per render and stamped onto the freshness
    /// readout, so the date shown is the same instant every clock on the
    /// report window was bucketed against — two reads of the same report are
    /// byte-identical, with no wall clock behind the value.
    /// </remarks>
    public DateTimeOffset AsOfUtc { get; init; }

    /// <summary>
    /// How trustworthy <see cref="AsOfUtc"/> is for the window it dates.
    /// </summary>
    public TimeConfidence AsOfConfidence { get; init; }

    /// <summary>
    /// Whether the report may state <see cref="AsOfUtc"/> as a single,
    /// confident <i>When</i> for the window as a whole.
    /// </summary>
    /// <remarks>
    /// This answers whether the <b>union</b> may collapse to one value, never
    /// what each branch may individually claim. The two are not the same
    /// rule and only the transmitter-local one is given force over the wire:
    ///
    /// <para>Confidence <b>travels with the transmitter's instant</b>
    /// (<c>SendAtUtcMs</c> / <c>SendAtConfidence</c>). So a stamp a
    /// terminal holds for its own branch — the branch is its
    /// <see cref="BranchSeeding"/> scope — may be rendered as a literal single
    /// &quot;when&quot; even while the window as a whole is unanswerable. That
    /// is the point of carrying confidence at all: the answer is held at its
    /// very source, and one unanswerable remote branch must not take the rest
    /// of the report down with it.</para>
    ///
    /// <para>The report-wide clocks (&quot;today&quot;, the bucket timezone)
    /// are <b>receiver-derived</b>: the head office assigns no clock to a
    /// branch's events, so the one clock a window is bucketed against is a
    /// real point in time for the whole union with no single confidence that
    /// honestly describes it. Those are reported as a range —
    /// see the builder's <c>BucketClock</c> — because it is the union that
    /// spans, not any one source: each branch's own stamps remain sharp, while
    /// the instant that groups them is only known to lie inside the window.</para>
    ///
    /// <para>A receiver-derived clock corrected against the transmitter's is
    /// the single exception and is sound, not a gap: Lamport order makes a
    /// transmitter-only total order available, and that order
    /// <i>reconstructs</i> — rather than averages — the clock for the same
    /// bytes on every terminal. What receiver-derived time genuinely cannot
    /// do is be exact; it gets the second exception.</para>
    /// </remarks>
    public bool MayQuoteAsOfTime => MayShowAsOfTime && AsOfUtc.Year > 1 && AsOfConfidence == default;

    /// <summary>
    /// Whether <see cref="AsOfUtc"/> is the head office's estimate of the
    /// instant rather than a transmitter-local reading.
    /// </summary>
    /// <remarks>
    /// Shown faintly, distinguished from a hard reading <b>by colour or rule
    /// only — the date and time digits are identical</b>. The
    /// figures themselves do not move; only how sure the report is that the
    /// instant it dates is the one the transmitter held.
    /// </remarks>
    public bool AsOfIsDerivedClock => MayShowAsOfTime && AsOfUtc.Year > 1 && AsOfConfidence != default;
}
