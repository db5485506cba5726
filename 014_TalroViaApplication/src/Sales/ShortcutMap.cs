using TalroVia.Application.Security;
using TalroVia.Domain.Payments;
using System.Globalization;

namespace TalroVia.Application.Sales;

/// <summary>
/// The binding table a screen reads when it decides what a key means.
/// </summary>
/// <remarks>
/// <para>
/// The map is a seam, not an input layer. Nothing here reads a key event; a caller translates
/// its device's vocabulary into a <see cref="ShortcutChord"/> and asks, and whichever device
/// it was cannot be recovered from anything it is handed back.
/// </para>
/// <para>
/// <see cref="Changed"/> raises after the table has been replaced. Every consumer derives its
/// own view from the map; a listener that does need state re-reads the map on the
/// notification rather than caching across it.
/// </para>
/// </remarks>
public sealed class ShortcutMap
{
	// The shared map is read by every view model whose host never supplied one. Letting it
	// be adopted into would change the keyboard of every screen that did not ask to, so the
	// shared map refuses every write.
	private readonly bool frozen;

	/// <summary>
	/// Written only through the Editing setter, which the frozen shared map refuses; nothing in
	/// this class reads it back to decide anything.
	/// </summary>
	private ShortcutEditing editing;

	/// <summary>
	/// Backing flag for IsCapturing; the getter may clear it on read once the capturing window's
	/// predicate reports the window gone.
	/// </summary>
	private bool capturing;

	// Replaced whole by Adopt and never written piecewise, so one `Changed` stands for one
	// complete profile.
	private IReadOnlyList<ShortcutBinding> bindings;

	/// <summary>
	/// Tender and tenderByChord are swapped together in AdoptPaymentMethods, so the list and the
	/// lookup always describe the same adoption.
	/// </summary>
	private IReadOnlyList<TenderShortcut> tender = Array.Empty<TenderShortcut>();

	private Dictionary<ShortcutChord, TenderShortcut> tenderByChord = [];

	public ShortcutMap() : this(ShortcutProfile.Shipped)
	{
	}

	/// <param name="bindings">
	/// The starting body, refused whole if <see cref="ShortcutProfile.Conflicts"/> finds
	/// anything in it.
	/// </param>
	public ShortcutMap(IReadOnlyList<ShortcutBinding> bindings) : this(bindings, false)
	{
	}

	/// <summary>
	/// Every constructor funnels through here, so even the frozen shared map has its profile
	/// checked for conflicts before it exists.
	/// </summary>
	private ShortcutMap(IReadOnlyList<ShortcutBinding> bindings, bool frozen)
	{
		this.bindings = Checked(bindings, "bindings");
		this.frozen = frozen;
	}

	/// <summary>
	/// Raised once, after the bindings or the tender table have been replaced.
	/// </summary>
	/// <remarks>
	/// Every subscriber must recompute from the map rather than from this notification, and no
	/// subscriber may cache across it.
	/// </remarks>
	public event EventHandler Changed;

	public ShortcutEditing Editing
	{
		get => editing;
		set
		{
			ThrowIfFrozen();
			editing = value;
		}
	}

	/// <summary>
	/// Whether a settings screen's capture control owns the keyboard right now, which is
	/// what lets that screen take any chord as a candidate. Only the capture control writes it.
	/// </summary>
	public bool IsCapturing
	{
		// Reading this property can change state: a capture whose window has gone is closed here,
		// so a getter call is not side-effect free.
		get
		{
			// A capture opened with a predicate ends at the first observation after the
			// predicate reports its window gone, rather than waiting for whoever next
			// reads the map on another screen.
			if (capturing && stillOnScreen is { } onScreen && !onScreen())
			{
				capturing = false;
				stillOnScreen = null;
			}
			return capturing;
		}
		// Turning capture off also drops the predicate, so a later BeginCapturing never inherits
		// an old window's test.
		set
		{
			ThrowIfFrozen();
			capturing = value;
			if (!value)
			{
				stillOnScreen = null;
			}
		}
	}

	/// <summary>
	/// Opens capture for as long as <paramref name="onScreen"/> reports the capturing window
	/// still shown.
	/// </summary>
	public void BeginCapturing(Func<bool> onScreen)
	{
		ThrowIfFrozen();
		capturing = true;
		// A null predicate means the capture stays open until something sets IsCapturing to false.
		stillOnScreen = onScreen;
	}

	private Func<bool> stillOnScreen;

	/// <summary>The bindings currently in force.</summary>
	public IReadOnlyList<ShortcutBinding> Bindings => bindings;

	/// <summary>
	/// What each held tender is bound to right now, rebuilt by
	/// <see cref="AdoptPaymentMethods"/>. Empty until a screen adopts.
	/// </summary>
	public IReadOnlyList<TenderShortcut> Tender => tender;

	/// <param name="profile">Refused whole if <see cref="ShortcutProfile.Conflicts"/> finds anything in it.</param>
	public void Adopt(IReadOnlyList<ShortcutBinding> profile)
	{
		ThrowIfFrozen();
		bindings = Checked(profile, "profile");
		// Raised only after the new table is in place, so a listener that re-reads the map sees
		// the new profile.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Rebinds the tender chords to the selectable methods of the catalogue that carry a
	/// shortcut token.
	/// </summary>
	/// <remarks>
	/// When two selectable methods claim one chord, the first in the catalogue's order keeps
	/// it and the other is left unbound. Raises <see cref="Changed"/> once, after both halves
	/// have been written.
	/// </remarks>
	public void AdoptPaymentMethods(IReadOnlyList<PaymentMethod> methods)
	{
		ArgumentNullException.ThrowIfNull(methods);
		// Null is rejected before the frozen check, so a null catalogue throws
		// ArgumentNullException even on the shared map.
		ThrowIfFrozen();

		var byChord = new Dictionary<ShortcutChord, TenderShortcut>();
		var offered = new List<TenderShortcut>();

		foreach (var method in methods)
		{
			if (!method.IsSelectable)
			{
				continue;
			}

			// A method whose token parses to no chord is skipped, and TryAdd keeps the first
			// method for a chord, so catalogue order decides a clash.
			var chord = ShortcutChordToken.Parse(method.ShortcutToken);
			if (!chord.IsPresent || !byChord.TryAdd(chord, new TenderShortcut(
					method.Uid, method.BehaviourClass, method.NameKey, method.CustomName, chord)))
			{
				continue;
			}

			// Reads back the entry just added; a duplicate never reaches here, so Tender lists
			// each chord once, in catalogue order.
			offered.Add(byChord[chord]);
		}

		// Both tables are built aside and swapped in at the end, so a throw mid-loop leaves the
		// previous adoption whole.
		tenderByChord = byChord;
		tender = offered;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The chord a command is bound to now, or <see cref="ShortcutChord.None"/> if it has
	/// none — the signal the command palette reads to decide between "press" and "click".
	/// </summary>
	public ShortcutChord ChordFor(SalesCommand command)
	{
		// Returns the first binding for the command; the conflict check forbids two commands on
		// one chord, not one command on two chords.
		foreach (var binding in bindings)
		{
			if (binding.Command == command)
			{
				return binding.Chord;
			}
		}

		return ShortcutChord.None;
	}

	/// <summary>
	/// Whether <paramref name="pressed"/> is the operative binding for <paramref name="command"/>.
	/// </summary>
	/// <remarks>
	/// Matches the live profile and nothing else: a chord that has been reassigned must not
	/// fire its old command.
	/// </remarks>
	public bool Matches(SalesCommand command, ShortcutChord pressed)
	{
		if (!pressed.IsPresent)
		{
			return false;
		}

		foreach (var binding in bindings)
		{
			if (binding.Command != command || !binding.Chord.IsPresent)
			{
				continue;
			}

			// The shift a `+` carries is implied, not separately bound. A chord bound
			// as Ctrl+Alt+= resolves for Ctrl+Alt+Shift+=, because that is the same command
			// on every keyboard that can type it.
			if (!(binding.Chord == pressed)
				&& !(pressed.Key == ShortcutKey.Plus
					&& binding.Chord.Key == ShortcutKey.Plus
					&& (binding.Chord.Modifiers | ShortcutModifiers.Shift) == pressed.Modifiers))
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// The binding a pressed chord currently resolves to, or <c>null</c> when nothing is
	/// bound to it in a place that overlaps <paramref name="scope"/> and <paramref name="screen"/>.
	/// </summary>
	public ShortcutBinding? Find(ShortcutChord chord, ShortcutScope scope, string? screen = null)
	{
		if (!chord.IsPresent)
		{
			return null;
		}

		foreach (var binding in bindings)
		{
			// The first binding in table order whose place overlaps wins; Checked rules out two
			// overlapping bindings on one chord.
			if (binding.Chord == chord && ShortcutPlaces.Overlap(binding.Scope, binding.Screen, scope, screen))
			{
				return binding;
			}
		}

		return null;
	}

	/// <summary>
	/// The tender a captured chord currently pays with, or <c>null</c> when no adopted method
	/// is bound to it.
	/// </summary>
	public TenderShortcut? FindTender(ShortcutChord chord)
	{
		return chord.IsPresent && tenderByChord.TryGetValue(chord, out var bound) ? bound : null;
	}

	// Checked at every way in, so the invariant ChordFor and Find stand on — no chord
	// behind two commands — is a property of the type rather than a precondition.
	internal static IReadOnlyList<ShortcutBinding> Checked(IReadOnlyList<ShortcutBinding> profile, string parameter)
	{
		// The parameter name is passed through so the exception names the caller's argument, not
		// this helper's.
		ArgumentNullException.ThrowIfNull(profile, parameter);

		var conflicts = ShortcutProfile.Conflicts(profile);
		if (conflicts.Count > 0)
		{
			// Silently resolving the collision "by whichever came first" would make the
			// command a press is for an accident of row order; throwing keeps two meanings
			// for one chord from ever coexisting in one table.
			throw new ArgumentException(
				string.Create(CultureInfo.InvariantCulture,
					$"The shortcut profile binds {conflicts.Count} chord(s) to more than one command, starting with {conflicts[0].Chord}. POS-324 makes a conflicting profile unsaveable; one that reached a terminal would make a command unreachable at random."),
				parameter);
		}

		return profile;
	}

	private void ThrowIfFrozen()
	{
		if (frozen)
		{
			// Every mutator calls this first, so a refused write leaves the shared map untouched.
			throw new InvalidOperationException(
				"The shipped keyboard is shared by every view model that has no host and cannot be changed; adopt into a map of your own.");
		}
	}

	/// <summary>
	/// The shared, unchangeable map over the shipped profile, for every caller that has no
	/// host of its own.
	/// </summary>
	public static ShortcutMap Shipped { get; } = new(ShortcutProfile.Shipped, frozen: true);
}
