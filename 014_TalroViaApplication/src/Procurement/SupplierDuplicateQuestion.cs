namespace TalroVia.Application.Procurement;

/// <summary>
/// What the supplier editor asks, as a shopkeeper is naming a supplier —
/// whether this is somebody already on file.
/// </summary>
/// <remarks>
/// A supplier is deliberately NOT duplicate-checked by name, phone or NTN —
/// two suppliers may share a company name or phone (a twin desk, a family
/// business) — so this question is never a save-blocker, only a reason to
/// show a quiet notice. The only real blocker, a code two suppliers would
/// share, stays on <see cref="SupplierVerdict.CodeTaken"/>.
/// </remarks>
/// <param name="Name">
/// What the editor's supplier-name field holds right now, taken as typed.
/// Blank answers nothing.
/// </param>
/// <param name="Phone">
/// What the editor's phone field holds right now, taken as typed.
/// </param>
/// <param name="ExcludingUid">
/// The supplier being edited, so its own saved row does not answer for
/// itself — <c>Guid.Empty</c> for a supplier not yet saved.
/// </param>
public sealed record SupplierDuplicateQuestion(
    string? Name,
    string? Phone,
    Guid ExcludingUid);
