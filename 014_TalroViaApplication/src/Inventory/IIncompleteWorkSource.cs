using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The incomplete work lists, answered in one read.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IIncompleteWorkSource
    {
        /// <summary>
        /// limit caps each list's length.
        /// </summary>
        IncompleteWork Read(int limit);
    }
}
