using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// The tax jurisdiction that owns a component's revenue.
    /// </summary>
    /// <remarks>
    /// Carried on every component so a provincial levy is stored as a provincial
    /// levy rather than being folded into a federal one. Pakistan has a real
    /// case here: the provincial Sales Tax on Services (Sindh 13%, Balochistan
    /// 15%) is legally separate from the 13.5% federal Sales Tax on Services it
    /// sits alongside, and the two reconcile to different forms.
    /// </remarks>
    public enum TaxAuthorityKind
    {
        /// <summary>
        /// The explicit values start at 1, so a default or zero value is not a valid authority;
        /// keep existing numbers stable when adding members.
        /// </summary>
        Federal = 1,
        Provincial = 2,
        Other = 3
    }
}
