/*
 * Immutable search hit: a sales command, its name, place, and changeability.
 */
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

public sealed record ShortcutFoundHit(
    SalesCommand Command,
    string Name,
    string Place,
    bool CanChange);
