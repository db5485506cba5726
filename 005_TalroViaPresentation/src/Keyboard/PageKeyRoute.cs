using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// Page-key scope.
/// Some shortcuts belong to a page alone, and the page names the ones it
/// answers. This is the route those names travel: only the page under the pointer answers a
/// page-owned shortcut, so the same key on two screens stops meaning two things.
/// </summary>
public static class PageKeyRoute
{
    /// <summary>
    /// Marks a control as a key target. A declaration rather than a rule, set on
    /// the control itself and remembered so a page can tell whether it holds one.
    /// </summary>
    public static readonly AttachedProperty<bool> IsKeyTargetProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsKeyTarget", typeof(PageKeyRoute));

    /// <summary>Whether a control has been marked as one a shortcut may press.</summary>
    public static bool GetIsKeyTarget(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(IsKeyTargetProperty);
    }

    /// <summary>Marks a control for the press a keyboard shortcut renders.</summary>
    public static void SetIsKeyTarget(Control element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsKeyTargetProperty, value);
        // Only a true mark adds an entry; setting false keeps the weak entry, and GetIsKeyTarget
        // then reads false for it.
        if (value && !IsRegistered(element)) { Marked.Add(new WeakReference<Control>(element)); }
    }

    /// <summary>The controls ever marked, so a button checks itself rather than walking the tree.</summary>
    private static readonly List<WeakReference<Control>> Marked = [];

    /// <summary>Whether a marked control sits beneath a page, dropping the marks whose control has gone.</summary>
    private static bool HasMarkedDescendant(Control page)
    {
        // The loop walks backward so RemoveAt on a collected entry does not skip the next one.
        for (var i = Marked.Count - 1; i >= 0; i--)
        {
            if (!Marked[i].TryGetTarget(out var target)) { Marked.RemoveAt(i); continue; }
            // The page's own mark is skipped, so only a marked control beneath the page counts.
            if (!ReferenceEquals(target, page) && page.IsVisualAncestorOf(target)) { return true; }
        }

        return false;
    }

    /// <summary>Whether the source of a key sits inside a marked control, looking no higher than the page.</summary>
    private static bool IsInsideMarkedTarget(Visual source, Control page)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Control control && GetIsKeyTarget(control)) { return true; }
            // The walk stops at the page, so a marked ancestor above the page never claims a key
            // for it.
            if (ReferenceEquals(visual, page)) { return false; }
        }

        return false;
    }

    /// <summary>Whether a modal surface, dialog or approval prompt is open and visible anywhere
    /// beneath the root.</summary>
    public static bool IsLayerUp(Visual root)
    {
        ArgumentNullException.ThrowIfNull(root);
        foreach (var descendant in root.GetVisualDescendants())
        {
            // An open ModalSurface or an open dialog counts even when hidden.
            if (descendant is ModalSurface { IsOpen: true }
                or ModalLayer { IsDialogOpen: true })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a control is already in the marked list, so marking it twice keeps one entry.</summary>
    private static bool IsRegistered(Control element) => Marked.Any(weak =>
        weak.TryGetTarget(out var target) && ReferenceEquals(target, element));

    /// <summary>Whether the person is aiming at a sheet or a menu: a page must hand its
    /// shortcuts back to those, because its key handler still runs above them.</summary>
    public static bool IsInsidePopup(Visual? visual) => visual is not null
        && (visual.FindAncestorOfType<OverlayPopupHost>(true) is not null
            || visual.FindAncestorOfType<PopupRoot>(true) is not null);

    /// <summary>
    /// Whether the view model under a page-owned shortcut names that command.
    /// A fallback for a model with no registration: the sales vocabulary names itself, and every
    /// other model must name each command it answers on <see cref="IKeyboardScreen.PageKeys"/>.
    /// Naming is the bar rather than matching the display chord, so rebinding a command moves
    /// neither the answer nor the hint: the chord lives where the command is named.
    /// </summary>
    private static bool Declares(object? model, KeyEventArgs e) => model switch
    {
        IKeyboardScreen screen => screen.PageKeys.Uses.Any(command => screen.PageKeys.Matches(command, e)),
        TalroVia.Presentation.ViewModels.SalesViewModel => SalesKeyMap.IsCommandChord(e.Key, e.KeyModifiers),
        _ => false,
    };
}

/// <summary>
/// The single vocabulary a keyboard screen declares on its view model. Before
/// this, each screen matched several chords in one branch and Sales gave the branch to the whole
/// surface, so F3 added a bucket while F4 reached a drawer. Naming the commands hands every one
/// of them to the page, so a collision becomes a visible claim in row four rather than a behaviour
/// nobody chose.
/// </summary>
public sealed class PageKeys
{
    private readonly ILocaliser localiser;
    private readonly HashSet<SalesCommand> uses;

    /// <summary>
    /// A screen's keys, in the order its hints show them. Every command must be a page key
    /// that belongs to <paramref name="screen"/>, so a panel cannot quietly claim another
    /// screen's chord and reopen the collision this type closes.
    /// </summary>
    public PageKeys(ILocaliser localiser, string screen, params SalesCommand[] uses)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(uses);
        this.localiser = localiser;
        Screen = screen;
        var set = new HashSet<SalesCommand>();
        // A duplicate command collapses into one entry, so Uses lists each command once.
        foreach (var command in uses) { set.Add(command); }
        this.uses = set;
        foreach (var command in this.uses)
        {
            // The check uses the shipped profile, not the current map, so a rebinding cannot turn
            // a page key into a global one and get past the scope check.
            var binding = ShortcutProfile.Shipped.Where(binding => binding.Command == command)
                .Select(binding => (ShortcutBinding?)binding).FirstOrDefault();
            // A command with no shipped binding comes back as null and fails here the same as one
            // whose scope is global.
            if (binding is not { Scope: ShortcutScope.Page })
            {
                throw new ArgumentException($"{command} is not a page key, so a page cannot declare it.", nameof(uses));
            }
            // A binding with no screen may be claimed by any page; only a binding that names a
            // different screen is refused.
            if (binding.Value.Screen is not null
                && !string.Equals(binding.Value.Screen, screen, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"{command} belongs to the '{binding.Value.Screen}' screen, not '{screen}'.", nameof(uses));
            }
        }

        // Uses is copied from the set, so its order follows the set's enumeration rather than the
        // order given.
        Uses = [.. this.uses];
    }

    /// <summary>The keys of a screen that answers none: it declares no command, so no chord is handed to it.</summary>
    public static PageKeys None { get; } = new();

    /// <summary>The same empty set as <see cref="None"/>.</summary>
    public static PageKeys Empty => None;

    private PageKeys()
    {
        localiser = null!;
        Screen = string.Empty;
        uses = [];
        Uses = [];
    }

    /// <summary>The screen these keys belong to, named once.</summary>
    public string Screen { get; }

    /// <summary>The commands the screen answers when its model accepts focus.</summary>
    public IReadOnlyList<SalesCommand> Uses { get; }

    /// <summary>The profile the keys answer and label from.</summary>
    public ShortcutMap Map => localiser?.Keyboard ?? ShortcutMap.Shipped;

    /// <summary>Whether a command is the one the person pressed.</summary>
    public bool Matches(SalesCommand command, KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return Matches(command, e.Key, e.KeyModifiers);
    }

    /// <summary>Whether a command is the chord in hand; the profile stores chords, not platform
    /// gestures, which is what lets a grid read a key it tunnelled off a row.</summary>
    public bool Matches(SalesCommand command, Key key, KeyModifiers modifiers)
    {
        // An undeclared command throws rather than returning false, so a page that asks about a
        // key it never declared fails loudly instead of silently ignoring the key.
        Declared(command);
        // The match goes through the live map, so a rebound chord is answered while the
        // declaration stays the same.
        return Map.Matches(command, SalesKeyMap.Chord(key, modifiers));
    }

    /// <summary>The display chord a hint shows, reporting the same binding the answer uses.</summary>
    public string Label(SalesCommand command)
    {
        Declared(command);
        return SalesText.Chord(localiser, Map.ChordFor(command));
    }

    private void Declared(SalesCommand command)
    {
        if (!uses.Contains(command))
        {
            throw new InvalidOperationException(
                $"This page did not declare {command}. A page answers and prints only the keys it " +
                "declares, because the F1 guide lists the declaration (ADR-0147 D4).");
        }
    }
}
