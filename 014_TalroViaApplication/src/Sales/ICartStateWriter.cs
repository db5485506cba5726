using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Application.Sales;

/// <summary>
/// Write access to the persistent working sale's draft, for ordinary cart mutations.
/// </summary>
public interface ICartStateWriter
{
    /// <summary>
    /// Upsert the saved draft's full snapshot: the opaque <see cref="CartStateProjection"/>
    /// blob plus denormalised machine/branch/user/line-count columns for later lookup.
    /// Always bumps the draft's revision.
    /// </summary>
    Task SaveAsync(CartStateProjection state, CancellationToken cancellationToken = default);
}
