using TalroVia.Application.Payments;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// A payment method's shortcut chord, held beside the fixed <see cref="ShortcutMap"/> commands.
/// </summary>
public readonly record struct TenderShortcut(
    Guid MethodUid,
    PaymentBehaviourClass BehaviourClass,
    string NameKey,
    string CustomName,
    ShortcutChord Chord);
