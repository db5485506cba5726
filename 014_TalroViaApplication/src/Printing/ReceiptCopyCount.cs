namespace TalroVia.Application.Printing;

/// <summary>
/// How many copies a sale's policy prints — the number clamped where it is produced.
///
/// A policy row is editable and synced, so a value can arrive that this build has never written.
/// Clamping in the Domain entity would lose the stored number, and the settings screen would then
/// show its own default and save it back over the shop's choice; clamping here at the single place
/// the number is turned into a print keeps what storage was given while no service ever sees zero
/// or a negative count.
/// </summary>
public static class ReceiptCopyCount
{
    /// <summary>The floor. A policy that stores less than one copy still prints the slip.</summary>
    public const int Minimum = 1;

    /// <summary>The ceiling — the settings screen offers exactly this and no more.</summary>
    public const int Maximum = 99;

    /// <summary>
    /// The copies to print for a stored value. The entity column accepts anything the policy sync
    /// delivers, so the guard cannot live there without destroying the stored number.
    /// </summary>
    public static int Of(long stored) => (int)Math.Clamp(stored, Minimum, Maximum);
}
