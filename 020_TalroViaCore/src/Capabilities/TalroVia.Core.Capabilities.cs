namespace TalroVia.Core.Capabilities;

/// <summary>
/// Marks a device capability that the plan gate structurally cannot refuse.
/// </summary>
/// <remarks>
/// <para>
/// <f>LIC-ENT-004</f>: the plan gates sold functionality, limits and persistent
/// product features whose withholding does not stop a sale, lookup or report.
/// Physical safety, offline remote unblock and device provisioning are never
/// plan-gated, because none of the three affects whether a sale can be recorded
/// or read back.
/// </para>
/// <para>
/// <f>PC-14</f>: there is no path anywhere in the system — not the UI, not a
/// hidden key, not a remote instruction, not a database edit — that switches
/// software off on a physical device.
/// </para>
/// <para>
/// Annotating a capability means its code may not read the plan, the licence
/// state, or anything that requires the device to phone home: if it did, an
/// expired licence would degrade a service no plan can withhold. The attribute
/// declares that intent; it enforces nothing by itself.
/// </para>
/// <para>
/// Deliberately <c>Inherited = false</c>: a capability's exemption is its own,
/// not one copied from a base type that may have been exempted for its own
/// reasons.
/// </para>
/// </remarks>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface,
    AllowMultiple = false,
    Inherited = false)]
public sealed class NoEntitlementCheckAttribute : Attribute
{
    /// <summary>
    /// Creates the marker, citing the rule that fixes the member's immunity.
    /// </summary>
    public NoEntitlementCheckAttribute(string requirement = "LIC-ENT-004, PC-14") => Requirement = requirement;

    /// <summary>
    /// The requirement or numbered decision that makes this member immune.
    /// </summary>
    public string Requirement { get; }
}
