namespace TalroVia.Application.Numbering;

/// <summary>
/// Writes a series' first counter row, but only when none exists, and only within
/// one transaction: the duplicate check is the one <c>017_numbering_counters.sql</c>
/// promises belongs here rather than into a schema.
///
/// <para>The <c>general</c> franchise of issuance is the reason this is not "save a row":
/// <c>HighestUsed</c> names a series and not a branch, and two branches are
/// entitled to reuse series text, so each of them has one counter under the same
/// key and the second must read theirs rather than overwrite it. Which means a
/// number can only ever be <em>issued from</em> a seeded counter, because the
/// write protects the rows it found and saves nothing where one already exists.
/// Issuance is the other half; this is the half that makes issuance survive a restart.
/// </para>
///
/// <para>Seeding the coordinator's row is safe while every register issues
/// locally, for the same reason the issuing half is: a counter no register
/// reads from is a write nothing observes. It becomes real with networked counters.</para>
/// </summary>
public interface INumberingCounterSeeder
{
    /// <summary>
    /// Writes only when no row exists under the key and inside one transaction; an existing row is
    /// left as it is, so a second branch sharing series text keeps its own counter.
    /// </summary>
    CounterSeedOutcome TrySeed(TalroVia.Core.Numbering.NumberingCounter target);
}
