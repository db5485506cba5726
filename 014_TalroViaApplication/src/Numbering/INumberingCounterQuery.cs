using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// What the saved counter for a series holds on this computer, since the last
/// number this computer issued.
///
/// Local, for the same reason <c>ILicenceRuntimeStore.View()</c> is: the confirm
/// card reads this while it is being shown, and the live read is held to
/// under fifty milliseconds. Anything that counted LAN peers here would move that
/// from local to networked, a cost only the networked counters may bring.
///
/// <para><b>The seed belongs to the coordinator, not to every register.</b> The
/// id namespace is branch-wide, so each computer keeping its own copy points the
/// interval the confirm card names at results no register here can have. Nothing
/// here fills the seed at all: it needs the master PC's counters, whose
/// synchronisation belongs to the networked counters.
/// </para>
/// </summary>
public interface INumberingCounterQuery
{
    /// <summary>
    /// Read from this computer only, since the confirm card calls it while showing and must answer
    /// in under fifty milliseconds. The value is what this computer last issued, not a branch-wide
    /// figure.
    /// </summary>
    NumberingCounter Read(NumberingSeriesKey key);
}
