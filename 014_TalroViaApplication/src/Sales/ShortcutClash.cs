using TalroVia.Application.Security;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a chord would land on for a command: other commands that already hold it on an overlapping host,
/// and a tender method holding it on the counter.
/// </summary>
/// <param name="Commands">Every overlapping command holding the chord; swapping can resolve at most one.</param>
/// <param name="Method">The tender method holding the chord on the counter, unless it is being cleared.</param>
public sealed record ShortcutClash(
    SalesCommand Command,
    ShortcutChord Chord,
    IReadOnlyList<SalesCommand> Commands,
    TenderShortcut? Method,
    ShortcutChord OldChord,
    bool CanSwap);

/// <summary>What the settings screen asks before letting a chord land where it would steal one.</summary>
public static class ShortcutClashes
{
    /// <summary>
    /// <paramref name="chord"/> for <paramref name="command"/>, checked against the effective bindings of the
    /// pending departures on every host overlapping the command's shipped one, and against a tender method's
    /// chord on the counter unless that method is among <paramref name="clearedMethods"/>. Returns null when
    /// the chord is absent, the command is not shipped, or nothing else holds the chord.
    /// </summary>
    public static ShortcutClash? Find(
        SalesCommand command,
        ShortcutChord chord,
        IReadOnlyList<ShortcutOverride> pending,
        ShortcutMap map,
        IReadOnlyCollection<Guid> clearedMethods)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(clearedMethods);
        // A chord that is absent clashes with nothing, and a command outside the shipped profile
        // has no host to compare against, so both end here.
        if (!chord.IsPresent || ShortcutProfile.Shipped.All(binding => binding.Command != command))
        {
            return null;
        }

        ShortcutBinding own = ShortcutProfile.Shipped.First(binding => binding.Command == command);
        // Guid.Empty selects the shop-wide layer; role-specific departures never take part in this
        // check.
        IReadOnlyList<ShortcutBinding> effective = ShortcutOverlay.EffectiveFor(Guid.Empty, pending);
        ShortcutBinding departs = effective.FirstOrDefault(binding => binding.Command == command);
        // If the command has no effective binding, the default struct's Command differs, so the
        // old chord falls back to None and swapping is ruled out.
        ShortcutChord oldChord = departs.Command == command ? departs.Chord : ShortcutChord.None;
        // Distinct keeps a command listed once even when it holds the chord on several overlapping
        // hosts.
        List<SalesCommand> commands = effective
            .Where(binding => binding.Command != command
                && binding.Chord == chord
                && ShortcutPlaces.Overlap(binding.Scope, binding.Screen, own.Scope, own.Screen))
            .Select(binding => binding.Command)
            .Distinct()
            .ToList();
        // Tender chords live on the counter only, so a method counts just when the counter
        // overlaps the command's own host and it is not about to be cleared.
        TenderShortcut? method = map.FindTender(chord) is { } held
            && !clearedMethods.Contains(held.MethodUid)
            && ShortcutPlaces.Overlap(ShortcutScope.Counter, null, own.Scope, own.Screen)
            ? held
            : null;
        if (commands.Count == 0 && method is null)
        {
            return null;
        }

        return new ShortcutClash(
            command,
            chord,
            commands,
            method,
            oldChord,
            CanSwapWith(command, chord, oldChord, commands, method, pending));
    }

    /// <summary>
    /// Swapping is offered only where exactly one command holds the chord, no tender method does, the command
    /// had a chord of its own that the other can use, and the exchanged pair leaves no conflict.
    /// </summary>
    private static bool CanSwapWith(
        SalesCommand command,
        ShortcutChord chord,
        ShortcutChord old,
        List<SalesCommand> others,
        TenderShortcut? method,
        IReadOnlyList<ShortcutOverride> pending)
    {
        // A tender method cannot take a command chord in exchange, and the other command must
        // accept the old chord, so any of these ends the offer.
        if (others.Count != 1 || method is not null || !old.IsPresent || !ShortcutProfile.IsUsable(others[0], old))
        {
            return false;
        }

        // Shop-wide departures for either command of the pair are dropped so the two added below
        // replace them rather than sit beside them.
        List<ShortcutOverride> departures = [.. pending.Where(each => each.RoleUid != Guid.Empty
            || (each.Command != command && each.Command != others[0]))];
        departures.Add(new ShortcutOverride(Guid.Empty, command, chord));
        departures.Add(new ShortcutOverride(Guid.Empty, others[0], old));
        // The whole departure set is checked as it would stand after the exchange; one conflict
        // anywhere refuses the swap.
        return ShortcutOverlay.ConflictsAcross([], departures).Count == 0;
    }

    /// <summary>
    /// What else already holds <paramref name="chord"/> — the effective command bindings of the pending
    /// departures, whatever their host, and the tender method holding it.
    /// </summary>
    public static (IReadOnlyList<ShortcutBinding> Commands, TenderShortcut? Method) HoldersOf(
        ShortcutChord chord,
        IReadOnlyList<ShortcutOverride> pending,
        ShortcutMap map)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(map);
        // An absent chord is held by nothing, so both lists come back empty without reading the
        // map.
        if (!chord.IsPresent)
        {
            return ([], null);
        }

        return ([.. ShortcutOverlay.EffectiveFor(Guid.Empty, pending)
                .Where(binding => binding.Chord == chord)],
            map.FindTender(chord));
    }
}
