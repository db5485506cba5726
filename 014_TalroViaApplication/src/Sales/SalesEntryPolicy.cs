using System;
using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>
/// Where the Sales navigation should put the operator.
///
/// <para>
/// <b>Why this is a pure decision.</b> The obvious alternative is a permission
/// <i>element</i> on the Sales <c>NavigationItem</c> — exactly
/// what the Inventory screen does — and it is the wrong tool
/// here, for a reason Inventory never met: if the element denies, Sales simply
/// vanishes and an operator with <c>register.view</c> but not
/// <c>sales.create</c> could not so much as <i>look</i> at yesterday's sales.
/// The Shell instead routes Sales straight back into register management.
/// </para>
///
/// <para>
/// <b>Pure on purpose.</b> This takes the two booleans the caller already has,
/// rather than a service to be mocked, so every row of the decision table is a
/// one-line test (<c>SalesEntryPolicyTests</c>). It is also exactly what the
/// <c>Sales</c> <c>IScreenFactory</c> passes to
/// <c>SalesCheckoutViewModel.CreateSession(registerSessionsRequired,
/// registerSessionOpen)</c> again inside the screen, so the navigation and the
/// screen cannot disagree about which mode the operator is in.
/// </para>
/// </summary>
public static class SalesEntryPolicy
{
    /// <param name="permissions">The resolved, fully attenuated effective set.
    /// Checks the <b>literal</b> code — the factory's own release rule,
    /// never a UI gate. Master implies all on the
    /// client, a cap of view-only holds exactly the one code it holds.</param>
    /// <param name="registerSessionsRequired">
    /// The tenant setting from <c>RegisterSessionEnforcement.RequiredAsync</c> — the same seam
    /// <c>RegisterSessionGateState.Evaluate</c> takes. A single register is not
    /// bypassed by a setting switch, so
    /// the single-register auto-enforcement may be OR-ed in by the caller before
    /// it reaches here.
    /// </param>
    /// <param name="registerSessionOpen">Whether a register session is open. Only
    /// consulted when sessions are required; an optional session is never "selling
    /// blind", it is just unreconciled.</param>
    public static SalesEntry Decide(
        IPermissionSet permissions,
        bool registerSessionsRequired,
        bool registerSessionOpen)
    {
        // A null set is a caller bug, not a denial; it throws rather than falling through to the
        // elsewhere route.
        ArgumentNullException.ThrowIfNull(permissions);
        // Permission is checked first, so an operator without sales.create is routed elsewhere
        // even when no session is open; the register prompt is only for people who could sell.
        if (!permissions.Has(Permissions.SalesCreate))
        {
            return SalesEntry.ElsewhereByPermission;
        }

        // Only the required-and-closed combination blocks selling. When sessions are optional, an
        // open or closed session both give OpenSales, so the open flag is ignored.
        return registerSessionsRequired && !registerSessionOpen
            ? SalesEntry.OpenRegisterFirst
            : SalesEntry.OpenSales;
    }
}
