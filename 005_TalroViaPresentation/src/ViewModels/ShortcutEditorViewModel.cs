using System.Collections.ObjectModel;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Edits the keyboard shortcuts: lists every command by group with its key, captures a new key,
/// settles clashes and saves the pending set.
/// </summary>
public sealed class ShortcutEditorViewModel : LocalisedViewModel
{
	private static readonly Dictionary<SalesCommand, ShortcutChord> ShippedChords = ShippedChordsOf();

	private static readonly IReadOnlyList<ShortcutEditCap> NoCaps = [];

	private readonly ShortcutEditing editing;
	private readonly Func<IReadOnlyList<ShortcutEditSection>> source;

	private readonly ShortcutRowCollection rows = [];
	private readonly ShortcutEditRowViewModel detail = new("d:editing") { IsDetail = true };

	/// <summary>The last values each notification named, so a refresh raises only what moved.</summary>
	private readonly Dictionary<string, object?> published = new(StringComparer.Ordinal);

	private readonly List<ShortcutEditRowViewModel> built = [];
	private readonly List<(ShortcutEditRowViewModel Title, ShortcutEditSection Section, List<ShortcutEditRowViewModel> Lines)> groups = [];
	private readonly Dictionary<Guid, SalesCommand> clearedBy = [];
	private readonly Dictionary<SalesCommand, ShortcutChord> effective = [];

	private List<ShortcutOverride> stored = [];
	private List<ShortcutOverride> pending = [];

	private ShortcutEditRowViewModel? liveRow;
	private SalesCommand capturing;

	private bool finding;
	private ShortcutChord foundChord;
	private IReadOnlyList<ShortcutFoundHit> foundHits = [];

	/// <summary>The key the last refusal turned away, dimmed on the slot that said no.</summary>
	private ShortcutChord refusedChord;
	private ResourceKey? refusal;
	private ShortcutClash? clash;
	private List<ClashKind> clashKinds = [];
	private int clashChoice;

	private bool isBuilt;
	private bool saving;
	private bool leaveQuestion;

	private string query = string.Empty;
	private string? groupId;
	private ShortcutEditFilter filter;

	private string status = string.Empty;
	private StatusKind statusKind;

	private IReadOnlyList<ShortcutConflict> conflicts = [];
	private IReadOnlyList<SalesCommand> unusable = [];

	public ShortcutEditorViewModel(ILocaliser localiser, ShortcutEditing editing, Func<IReadOnlyList<ShortcutEditSection>> source)
	{
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(editing);
		ArgumentNullException.ThrowIfNull(source);

		Localiser = localiser;
		this.editing = editing;
		this.source = source;
		Resolve();
	}

	public ILocaliser Localiser { get; }

	/// <summary>The rows the screen reads: a heading, then the commands filed under it that match.</summary>
	public ObservableCollection<ShortcutEditRowViewModel> Rows => rows;

	public bool IsBuilt => isBuilt;

	public static string UpGlyph => SalesViewModel.UpArrowGlyph;
	public static string DownGlyph => SalesViewModel.DownArrowGlyph;

	/// <summary>True while the editor is waiting for the next key, which becomes a row's new key.</summary>
	public bool IsCapturing => capturing is not 0;

	public bool HasClash => clash is not null;

	/// <summary>True while a leave that would lose edits is being asked about.</summary>
	public bool ShowsLeaveQuestion => leaveQuestion;

	public string Status => status;
	public bool HasStatus => status.Length > 0;
	public bool ShowsStatus => HasStatus && !IsCapturing;

	/// <summary>True while no two commands in the pending set share a key.</summary>
	public bool CanSave => conflicts.Count == 0;

	public bool CanSaveNow => HasUnsavedEdits && CanSave && !IsCapturing && !HasClash && !saving;

	/// <summary>The pending set differs from the stored one. Move-and-back counts as unchanged.</summary>
	public bool HasUnsavedEdits => UnsavedCount > 0;

	/// <summary>
	/// Commands are counted once over both sets, and a command overridden to the same key on both
	/// sides counts as unchanged. Every cleared method key adds one. For example, one command moved
	/// and one method cleared gives 2.
	/// </summary>
	public int UnsavedCount =>
		pending.Select(static each => each.Command)
			.Union(stored.Select(static each => each.Command))
			.Count(command => !SameDeparture(command)) + clearedBy.Count;

	/// <summary>The unsaved count as text, empty when nothing is unsaved.</summary>
	public string UnsavedText =>
		UnsavedCount is 0 ? string.Empty : Localiser.Plural(KeyboardStringKeys.EditUnsaved, UnsavedCount);

	/// <summary>Overridden commands plus methods left without a key.</summary>
	public int ChangedCount => pending.Count + clearedBy.Count;

	/// <summary>Commands left without a key.</summary>
	public int OffCount => built.Count(row => row.Kind is ShortcutEditKind.Command && row.IsOff);

	/// <summary>Every row that is not a heading.</summary>
	public int LineCount => built.Count(row => !row.IsHeading);

	/// <summary>Whether a query, a group or a filter narrows the list.</summary>
	public bool IsNarrowed => query.Length > 0 || groupId is not null || filter is not ShortcutEditFilter.All;

	public bool IsEmpty => isBuilt && Rows.Count is 0;

	/// <summary>True while the editor waits for a key to look up.</summary>
	public bool IsFinding => finding;
	public bool HasFound => finding && foundChord.IsPresent;
	public IReadOnlyList<ShortcutEditCap> FoundKeys => CapsFor(foundChord, Tone.Plain);
	public IReadOnlyList<ShortcutFoundHit> FoundHits => foundHits;

	private bool MayClearMethods => editing.MayClearMethodKeys(editing.Permissions);

	public bool ShowsPlace { get; set; }

	/// <summary>Whether rows offer turning their key off.</summary>
	public bool OffersTurnOff { get; set; }

	public bool IsCompact { get; set; }

	public string ChangeLabel { get; private set; } = string.Empty;
	public string PutBackLabel { get; private set; } = string.Empty;
	public string TurnOffLabel { get; private set; } = string.Empty;
	public string CancelLabel { get; private set; } = string.Empty;
	public string DiscardLabel { get; private set; } = string.Empty;
	public string SaveLabel { get; private set; } = string.Empty;
	public string RestoreLabel { get; private set; } = string.Empty;
	public string SaveKey => SalesText.Chord(Localiser, Localiser.Keyboard.ChordFor(SalesCommand.PageSave));
	public bool HasSaveKey => SaveKey.Length > 0;
	public string ApplyLabel { get; private set; } = string.Empty;
	public string WaitingLabel { get; private set; } = string.Empty;
	public string WayToPayLabel { get; private set; } = string.Empty;
	public string CannotChangeLabel { get; private set; } = string.Empty;
	public string ColumnWhere { get; private set; } = string.Empty;
	public string ColumnCommand { get; private set; } = string.Empty;
	public string ColumnKey { get; private set; } = string.Empty;

	public string LeaveTitle { get; private set; } = string.Empty;
	public string LeaveBody { get; private set; } = string.Empty;
	public string LeaveKeepLabel { get; private set; } = string.Empty;
	public string LeaveDiscardLabel { get; private set; } = string.Empty;
	public string LeaveSaveLabel { get; private set; } = string.Empty;
	public string EscKey { get; private set; } = string.Empty;
	public string EnterKey { get; private set; } = string.Empty;
	public string FoundTitle { get; private set; } = string.Empty;
	public string FoundHint { get; private set; } = string.Empty;

	/// <summary>Raised after a successful save, with the number of changes that were saved.</summary>
	public event EventHandler<int>? Saved;

	/// <summary>Raised after the operator leaves, whether by saving or by discarding.</summary>
	public event EventHandler? Left;

	/// <summary>
	/// Opens the list with <paramref name="saved"/> as both the pending set and what the register
	/// holds, which is what "unchanged" stands on.
	/// </summary>
	public void Begin(IReadOnlyList<ShortcutOverride> saved)
	{
		ArgumentNullException.ThrowIfNull(saved);

		// Stored and pending start as separate copies of the same set, so edits to pending never
		// reach stored.
		stored = [.. saved];
		pending = [.. saved];
		clearedBy.Clear();

		capturing = 0;
		clash = null;
		leaveQuestion = false;
		finding = false;

		status = string.Empty;
		statusKind = StatusKind.None;
		conflicts = [];

		Build();
		Recompute();
	}

	/// <summary>Lays the rows out again. The pending set stays.</summary>
	public void Rebuild()
	{
		if (!isBuilt) return;

		Build();
		Recompute();
	}

	/// <summary>
	/// Replaces the stored and pending sets with <paramref name="saved"/>; the query, the group,
	/// the filter and an open clash stay.
	/// </summary>
	public void Reload(IReadOnlyList<ShortcutOverride> saved)
	{
		ArgumentNullException.ThrowIfNull(saved);

		stored = [.. saved];
		pending = [.. saved];
		clearedBy.Clear();
		conflicts = [];

		Recompute();
	}

	private void Build()
	{
		// Rows are reused by id, so the same objects and their bindings survive a rebuild.
		var before = built.ToDictionary(static row => row.Id, StringComparer.Ordinal);

		var next = new List<ShortcutEditRowViewModel>();

		groups.Clear();

		foreach (var section in source())
		{
			var title = Reuse(before, $"h:{section.Id}");
			title.IsHeading = true;
			title.Icon = section.Icon;

			next.Add(title);

			var lines = new List<ShortcutEditRowViewModel>();

			foreach (var entry in section.Entries)
			{
				// Ids carry a prefix by kind: h for a heading, m for a method by its uid, f for a
				// fixed chord, c for a command. These prefixes keep the kinds from ever sharing an
				// id.
				var id = entry.Kind switch
				{
					ShortcutEditKind.Method => $"m:{entry.Method?.MethodUid:N}",
					ShortcutEditKind.Fixed => $"f:{entry.FixedChord}",
					_ => $"c:{entry.Command}",
				};

				var line = Reuse(before, id);
				line.IsHeading = false;
				line.Command = entry.Command;
				// A command that has no shipped key is still a Command row; it draws with no key.
				line.Kind = entry.Kind;
				line.NameSource = entry.Name;
				line.PlaceSource = entry.Place;
				line.Method = entry.Method;
				line.FixedChord = entry.FixedChord;

				lines.Add(line);
				next.Add(line);
			}

			groups.Add((title, section, lines));
		}

		this.built.Clear();
		this.built.AddRange(next);
		isBuilt = true;
	}

	private static ShortcutEditRowViewModel Reuse(Dictionary<string, ShortcutEditRowViewModel> before, string id)
		=> before.TryGetValue(id, out var row) ? row : new ShortcutEditRowViewModel(id);

	/// <summary>What the typed query keeps — a case-insensitive contains test on Name, Place and Key.</summary>
	public string Query
	{
		get => query;
		set
		{
			var next = (value ?? string.Empty).Trim();

			if (string.Equals(query, next, StringComparison.Ordinal)) return;

			query = next;
			Narrow();
		}
	}

	/// <summary>A section's <see cref="ShortcutEditSection.Id"/>, or null for every group.</summary>
	public string? GroupId
	{
		get => groupId;
		set
		{
			if (string.Equals(groupId, value, StringComparison.Ordinal)) return;

			groupId = value;
			Narrow();
		}
	}

	public ShortcutEditFilter Filter
	{
		get => filter;
		set
		{
			if (filter == value) return;

			filter = value;
			Narrow();
		}
	}

	/// <summary>Each group's match count under the current query and filter.</summary>
	public IReadOnlyDictionary<string, int> CountsByGroup()
	{
		var query = Squash(this.query);

		return groups.ToDictionary(
			static group => group.Section.Id,
			group => group.Lines.Count(line => Matches(line, query)),
			StringComparer.Ordinal);
	}

	private bool Matches(ShortcutEditRowViewModel row, string squashed)
	{
		if (filter is ShortcutEditFilter.Changed && !row.IsChanged) return false;
		if (filter is ShortcutEditFilter.Off && !row.IsOff) return false;
		// The filter applies before the query, so Changed and Off narrow the list even when the
		// query is empty.
		if (query.Length is 0) return true;

		// Name and place are compared with culture rules. The key is compared with plus signs and
		// spaces removed on both sides, so "Ctrl S" finds "Ctrl+S".
		return row.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
			|| row.PlaceText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
			|| Squash(row.KeyText).Contains(squashed, StringComparison.OrdinalIgnoreCase);
	}

	private static string Squash(string text) =>
		text.Replace("+", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);

	private void Narrow()
	{
		if (!isBuilt) return;

		var query = Squash(this.query);
		var desired = new List<ShortcutEditRowViewModel>();

		foreach (var (title, section, lines) in groups)
		{
			if (groupId is not null && !string.Equals(groupId, section.Id, StringComparison.Ordinal)) continue;

			var kept = lines.Where(line => Matches(line, query)).ToList();

			// A group with no match drops out, heading and all.
			if (kept.Count is 0) continue;

			// A heading's count reads whatever the group holds right now, so the two stay in step.
			if (title.Count != kept.Count)
			{
				title.Count = kept.Count;
				title.Raise();
			}

			desired.Add(title);

			foreach (var line in kept)
			{
				desired.Add(line);

				// The detail row sits straight under the live row, and only while that row is kept
				// by the filter.
				if (line == liveRow) desired.Add(detail);
			}
		}

		ApplyRows(desired);

		Publish(nameof(IsEmpty), IsEmpty);
		Publish(nameof(IsNarrowed), IsNarrowed);
	}

	private void ApplyRows(List<ShortcutEditRowViewModel> desired)
	{
		// The same rows in the same order leave the collection untouched, so the list raises no
		// change at all.
		if (rows.Count == desired.Count && rows.Zip(desired).All(static pair => ReferenceEquals(pair.First, pair.Second))) return;

		var current = desired.Where(row => row != detail).ToList();
		var at = rows.IndexOf(detail);

		// When only the detail row moved, it is taken out and put back in on its own, so the other
		// rows keep their containers; any other difference replaces the whole list.
		var sameWithoutIt = rows.Count - (at >= 0 ? 1 : 0) == current.Count
			&& rows.Where(row => row != detail).Zip(current).All(static pair => ReferenceEquals(pair.First, pair.Second));

		if (!sameWithoutIt)
		{
			rows.ReplaceAll(desired);
			return;
		}

		if (at >= 0) rows.RemoveAt(at);

		var wanted = desired.IndexOf(detail);

		if (wanted >= 0) rows.Insert(wanted, detail);
	}

	public void BeginCapture(SalesCommand command)
	{
		if (built.FirstOrDefault(each => each.Kind is ShortcutEditKind.Command && each.Command == command) is null) return;

		clash = null;
		leaveQuestion = false;
		finding = false;

		capturing = command;
		refusal = null;
		refusedChord = default;

		Localiser.Keyboard.BeginCapturing(OnScreen);
		RefreshRows();
		NotifyFinding();
	}

	/// <summary>Whether the list is on screen right now.</summary>
	public Func<bool>? IsOnScreen { get; set; }

	private bool OnScreen() => IsOnScreen?.Invoke() ?? true;

	/// <summary>
	/// Drops any capture, clash, search or leave question without touching the pending set, and
	/// releases the keyboard.
	/// </summary>
	public void Abandon()
	{
		capturing = 0;
		clash = null;
		finding = false;
		foundChord = default;
		leaveQuestion = false;
		refusal = null;

		Localiser.Keyboard.IsCapturing = false;

		if (isBuilt) RefreshRows();

		NotifyFinding();
		Notify(nameof(ShowsLeaveQuestion));
		Notify(nameof(IsCapturing));
		Notify(nameof(HasClash));
	}

	public void CancelCapture()
	{
		if (!IsCapturing) return;

		capturing = 0;
		refusal = null;

		Localiser.Keyboard.IsCapturing = false;
		RefreshRows();
	}

	/// <summary>
	/// Offers <paramref name="chord"/> to the capturing row. False when nothing is capturing, so the
	/// caller can route the key somewhere else.
	/// </summary>
	public bool TryCapture(ShortcutChord chord)
	{
		if (!IsCapturing) return false;

		if (!chord.IsPresent)
		{
			return Refuse(chord, KeyboardStringKeys.EditorRefusedUnavailable);
		}

		// The refusal reasons are checked in this order: Alt+F4 is a system key, Plus and Hyphen
		// are fixed keys, and anything else is a typing key.
		if (!ShortcutProfile.IsUsable(capturing, chord))
		{
			var reason = chord.Key is ShortcutKey.F4 && chord.Modifiers.HasFlag(ShortcutModifiers.Alt)
				? KeyboardStringKeys.EditorRefusedSystem
				: chord.Key is ShortcutKey.Plus or ShortcutKey.Minus
					? KeyboardStringKeys.EditorRefusedFixed
					: KeyboardStringKeys.EditorRefusedTyping;

			return Refuse(chord, reason);
		}

		var command = capturing;

		// Pressing the key the command already has ends the capture and changes nothing.
		if (CurrentChord(command) == chord)
		{
			CancelCapture();
			return true;
		}

		// Capture ends and the keyboard is released before the clash search runs, so a clash card
		// never sits open while a capture is still live.
		capturing = 0;
		refusal = null;
		refusedChord = default;
		statusKind = StatusKind.None;
		status = string.Empty;

		Localiser.Keyboard.IsCapturing = false;

		// Payment methods whose key has already been cleared are passed in, so they are not
		// reported as holders.
		var found = ShortcutClashes.Find(
			command,
			chord,
			pending,
			Localiser.Keyboard,
			clearedBy.Keys);

		if (found is null)
		{
			Rebind(command, chord);
			return true;
		}

		OpenClash(found);
		return true;
	}

	private bool Refuse(ShortcutChord chord, ResourceKey reason)
	{
		refusal = reason;
		refusedChord = chord;
		statusKind = StatusKind.Message;
		status = Localiser.Text(reason);

		RefreshRows();

		Notify(nameof(Status));
		Notify(nameof(HasStatus));
		Notify(nameof(ShowsStatus));

		return false;
	}

	private void OpenClash(ShortcutClash found)
	{
		clash = found;

		clashKinds = [];

		// The options keep a fixed order: Swap, then TurnOff or TakeFromMethod, and Other last.
		// TakeFromMethod is offered only to an operator allowed to clear method keys.
		if (found.CanSwap) clashKinds.Add(ClashKind.Swap);
		if (found.Method is null) clashKinds.Add(ClashKind.TurnOff);
		else if (MayClearMethods) clashKinds.Add(ClashKind.TakeFromMethod);
		clashKinds.Add(ClashKind.Other);

		clashChoice = 0;

		RefreshRows();
	}

	public void MoveClashChoice(int by)
	{
		if (clash is null) return;

		// The clamp stops the choice at either end rather than wrapping around.
		clashChoice = Math.Clamp(clashChoice + by, 0, clashKinds.Count - 1);
		RefreshRows();
	}

	public void SelectClashChoice(int index)
	{
		if (clash is null || index < 0 || index >= clashKinds.Count) return;

		clashChoice = index;
		RefreshRows();
	}

	public void ApplyClash()
	{
		var card = clash;
		if (card is null) return;

		// The clamp guards against clashChoice sitting outside the list; clashKinds always holds
		// at least Other.
		var kind = clashKinds[Math.Clamp(clashChoice, 0, clashKinds.Count - 1)];

		clash = null;

		switch (kind)
		{
			// For a swap, the asking command takes the new key and the first holder takes its old
			// key. Swap is offered only when CanSwap is true.
			case ShortcutEditorViewModel.ClashKind.Swap:
				Rebind(card.Command, card.Chord);
				Rebind(card.Commands[0], card.OldChord);
				break;

			case ShortcutEditorViewModel.ClashKind.TurnOff:
				Rebind(card.Command, card.Chord);

				foreach (var command in card.Commands) Rebind(command, ShortcutChord.None);
				break;

			case ShortcutEditorViewModel.ClashKind.TakeFromMethod:
				Rebind(card.Command, card.Chord);

				// The key itself stays with the method. The clear is kept only while the command
				// holds card.Chord, and Recompute checks that again.
				clearedBy[card.Method!.Value.MethodUid] = card.Command;
				Recompute();
				break;

			// "Other" starts a new capture for the same command instead of applying anything, so
			// it returns before RefreshRows.
			default:
				BeginCapture(card.Command);
				return;
		}

		RefreshRows();
	}

	public void CancelClash()
	{
		if (clash is null) return;

		clash = null;
		RefreshRows();
	}

	/// <summary>
	/// Sets <paramref name="command"/> to <paramref name="chord"/>, or to no key at all when
	/// <paramref name="chord"/> is empty.
	/// </summary>
	public void Rebind(SalesCommand command, ShortcutChord chord)
	{
		// A command has at most one override, so the old one goes before the new one is weighed.
		pending.RemoveAll(each => each.Command == command);

		// Back on the shipped key, the command needs no override.
		if (ShippedChords.TryGetValue(command, out var shipped) && shipped == chord)
		{
			Recompute();
			return;
		}

		// Guid.Empty is the owner id; EffectiveFor reads with the same id in Recompute. An empty
		// chord is stored as an override too, and that is how a key is turned off.
		pending.Add(new ShortcutOverride(Guid.Empty, command, chord));
		Recompute();
	}

	/// <summary>Turns a command's key off, so no key answers it and the status bar flags it where it stands.</summary>
	public void TurnOff(SalesCommand command) => Rebind(command, ShortcutChord.None);

	/// <summary>Puts a command back on its shipped key.</summary>
	public void PutBack(SalesCommand command)
	{
		pending.RemoveAll(each => each.Command == command);
		Recompute();
	}

	/// <summary>Empties the pending set, putting every command back on its shipped key.</summary>
	public void RestoreDefaults()
	{
		pending = [];
		Recompute();
	}

	/// <summary>Throws away the pending set and goes back to what the register holds.</summary>
	public void Discard()
	{
		pending = [.. stored];
		clearedBy.Clear();
		capturing = 0;
		clash = null;
		leaveQuestion = false;

		Localiser.Keyboard.IsCapturing = false;

		statusKind = StatusKind.None;
		status = string.Empty;

		Recompute();
	}

	/// <summary>
	/// True when the command is untouched on both sides, or overridden on both sides to the same
	/// key. An override on one side only counts as a change.
	/// </summary>
	private bool SameDeparture(SalesCommand command)
	{
		var inPending = pending.Any(each => each.Command == command);
		var inStored = stored.Any(each => each.Command == command);

		if (!inPending && !inStored) return true;
		if (inPending != inStored) return false;

		// Overridden on both sides counts as unchanged when the keys match.
		return pending.First(each => each.Command == command).Chord == stored.First(each => each.Command == command).Chord;
	}

	private ShortcutChord CurrentChord(SalesCommand command)
		=> effective.TryGetValue(command, out var chord) ? chord : ShortcutChord.None;

	private static Dictionary<SalesCommand, ShortcutChord> ShippedChordsOf()
	{
		var result = new Dictionary<SalesCommand, ShortcutChord>();

		foreach (var binding in ShortcutProfile.Shipped) result.TryAdd(binding.Command, binding.Chord);
		return result;
	}

	private static ShortcutChord ShippedChord(SalesCommand command) =>
		ShippedChords.TryGetValue(command, out var chord) ? chord : ShortcutChord.None;

	private void Publish(string name, object? value)
	{
		if (published.TryGetValue(name, out var last) && Equals(last, value)) return;

		published[name] = value;
		Notify(name);
	}

	/// <summary>Raises each state property whose value moved.</summary>
	private void PublishState()
	{
		var unsaved = UnsavedCount;

		Publish(nameof(Status), status);
		Publish(nameof(HasStatus), HasStatus);
		Publish(nameof(ShowsStatus), ShowsStatus);
		Publish(nameof(CanSave), CanSave);
		Publish(nameof(CanSaveNow), CanSaveNow);
		Publish(nameof(HasUnsavedEdits), unsaved > 0);
		Publish(nameof(UnsavedCount), unsaved);
		Publish(nameof(UnsavedText), UnsavedText);
		Publish(nameof(ChangedCount), ChangedCount);
		Publish(nameof(OffCount), OffCount);
		Publish(nameof(LineCount), LineCount);
		Publish(nameof(IsCapturing), IsCapturing);
		Publish(nameof(HasClash), HasClash);
	}

	private void Recompute()
	{
		effective.Clear();

		foreach (var binding in ShortcutOverlay.EffectiveFor(Guid.Empty, pending)) effective.TryAdd(binding.Command, binding.Chord);

		// Keep a method's key cleared only while the command still holds that exact key.
		foreach (var (uid, command) in clearedBy.ToArray())
		{
			// A cleared method key holds only while the command still sits on that exact key. If
			// the command moves off it, or the method is gone from the keyboard, the method gets
			// its key back.
			var method = FindMethod(uid);

			if (method is { } shortcut && CurrentChord(command) == shortcut.Chord) continue;

			clearedBy.Remove(uid);
		}

		// Conflicts are checked within the pending set alone. Overrides are read against an empty
		// stored list, so the saved set takes no part.
		conflicts = ShortcutOverlay.ConflictsAcross([], pending);

		// A conflict puts its own text in the status. A later Recompute clears that text only
		// while the status is still a conflict, so a Message set by Say or Refuse stays.
		if (conflicts.Count > 0)
		{
			statusKind = StatusKind.Conflict;

			status = Localiser.Text(SettingsStringKeys.ShortcutsConflict, new Dictionary<string, string>
			{
				["key"] = SalesText.Chord(Localiser, conflicts[0].Chord),
				["commands"] = string.Join(", ", conflicts[0].Commands.Select(NameOf)),
			});
		}
		else if (statusKind is StatusKind.Conflict)
		{
			statusKind = StatusKind.None;
			status = string.Empty;
		}

		RefreshRows();
		PublishState();
	}

	/// <summary>A command's display name, from its row or else from its resource key.</summary>
	private string NameOf(SalesCommand command) =>
		built.FirstOrDefault(row => row.Kind is ShortcutEditKind.Command && row.Command == command)
			?.NameSource() ?? Localiser.Text(SalesText.KeyFor(command));

	private IReadOnlyList<ShortcutEditCap> CapsFor(ShortcutChord chord, Tone tone)
	{
		var parts = SalesText.ChordParts(Localiser, chord);

		// With no key parts, a single empty chip stands in, so the row never draws blank.
		if (parts.Count is 0)
		{
			return [new ShortcutEditCap(Localiser.Text(KeyboardStringKeys.EditNoKey), IsKey: false, IsNew: false, IsBad: false, IsOff: true, IsDim: false)];
		}

		var caps = new List<ShortcutEditCap>();

		caps.AddRange(parts.Select((part, at) => new ShortcutEditCap(
			part,
			IsKey: true,
			IsNew: tone is Tone.New,
			IsBad: tone is Tone.Bad,
			IsOff: false,
			IsDim: tone is Tone.Dim)));

		return caps;
	}

	/// <summary>Draws every row afresh, raising only the rows whose mark moved.</summary>
	private void RefreshRows()
	{
		liveRow = null;

		foreach (var (title, section, lines) in groups)
		{
			var heading = section.Heading();

			if (!string.Equals(title.Heading, heading, StringComparison.Ordinal))
			{
				title.Heading = heading;
				title.Raise();
			}

			foreach (var line in lines)
			{
				if (Draw(line)) line.Raise();

				if (line.IsLive) liveRow = line;
			}
		}

		FillDetail();
		Narrow();

		Publish(nameof(IsEmpty), IsEmpty);
		Publish(nameof(IsCapturing), IsCapturing);
		Publish(nameof(HasClash), HasClash);
		Publish(nameof(ShowsStatus), ShowsStatus);
		Publish(nameof(CanSaveNow), CanSaveNow);
	}

	/// <summary>
	/// Copies the live row's capture and clash into the detail row, raising it only when its mark moved.
	/// </summary>
	private void FillDetail()
	{
		var source = liveRow;
		if (source is null) return;

		var was = MarkOf(detail);

		detail.IsCapturing = source.IsCapturing;
		detail.HasClash = source.HasClash;
		detail.SayText = source.SayText;
		detail.SayIsBad = source.SayIsBad;
		detail.ClashTitle = source.ClashTitle;
		detail.ClashOptions = source.ClashOptions;
		detail.ClashHint = source.ClashHint;

		detail.CancelLabel = CancelLabel;
		detail.ApplyLabel = ApplyLabel;
		detail.EscKey = EscKey;
		detail.EnterKey = EnterKey;

		if (was != MarkOf(detail)) detail.Raise();
	}

	/// <summary>Every input a row's draw depends on, so an unchanged refresh stays quiet.</summary>
	private RowMark MarkOf(ShortcutEditRowViewModel row) => new(
		row.IsCapturing,
		row.HasClash,
		row.IsOther,
		row.IsChanged,
		row.IsOff,
		row.OffersTurnOff,
		row.SlotIsBad,
		row.SayIsBad,
		row.Name,
		row.PlaceText,
		row.KeyText,
		row.WasText,
		row.SayText,
		row.SlotText,
		row.ClashTitle,
		row.ClashHint,
		row.NoteText,
		row.ChangeLabel,
		row.PutBackLabel,
		row.TurnOffLabel,
		row.CancelLabel,
		row.ApplyLabel,
		row.EscKey,
		row.EnterKey,
		row.Caps,
		row.ClashOptions.Count,
		row.HasClash ? clashChoice : -1);

	/// <summary>The same chips when they draw equal ones, so their bindings hold still.</summary>
	private static IReadOnlyList<ShortcutEditCap> Kept(IReadOnlyList<ShortcutEditCap> old, IReadOnlyList<ShortcutEditCap> next)
		=> old.SequenceEqual(next) ? old : next;

	/// <summary>Sets the row's labels for the current state and reports whether any of them moved.</summary>
	private bool Draw(ShortcutEditRowViewModel row)
	{
		// The mark is taken before any field is reset, so a row raises a change only when its draw
		// really differs.
		var was = MarkOf(row);

		row.Name = row.NameSource();
		row.PlaceText = row.PlaceSource();

		var capturing = row.Kind is ShortcutEditKind.Command && this.capturing == row.Command;
		var owner = row.Kind is ShortcutEditKind.Command && clash?.Command == row.Command;
		var other = row.Kind is ShortcutEditKind.Command && (clash?.Commands.Contains(row.Command) ?? false);

		row.OffersTurnOff = OffersTurnOff;
		row.IsCapturing = capturing;
		row.HasClash = owner;
		row.IsOther = other;
		row.IsChanged = false;
		row.IsOff = false;
		row.WasText = string.Empty;
		row.SayText = string.Empty;
		row.SayIsBad = false;
		row.SlotText = string.Empty;
		row.SlotIsBad = false;
		row.ClashTitle = string.Empty;
		row.ClashOptions = [];
		row.ClashHint = string.Empty;
		row.ChangeLabel = ChangeLabel;
		row.PutBackLabel = PutBackLabel;
		row.TurnOffLabel = TurnOffLabel;
		row.CancelLabel = CancelLabel;
		row.NoteText = owner
			? WaitingLabel
			: row.Kind switch
			{
				ShortcutEditKind.Method => WayToPayLabel,
				ShortcutEditKind.Fixed => CannotChangeLabel,
				_ => string.Empty,
			};

		switch (row.Kind)
		{
			case ShortcutEditKind.Method:
				DrawMethod(row);
				break;

			case ShortcutEditKind.Fixed:
				row.Caps = Kept(row.Caps, CapsFor(row.FixedChord ?? ShortcutChord.None, Tone.Dim));
				row.KeyText = SalesText.Chord(Localiser, row.FixedChord ?? ShortcutChord.None);
				break;

			default:
				DrawCommand(row, capturing, owner, other);
				break;
		}

		return was != MarkOf(row);
	}

	/// <summary>Draws a payment method's row: its key, or none once that key has been cleared.</summary>
	private void DrawMethod(ShortcutEditRowViewModel row)
	{
		var uid = row.Method!.Value.MethodUid;
		var off = clearedBy.ContainsKey(uid);
		var chord = off ? ShortcutChord.None : row.Method.Value.Chord;

		row.IsOff = off;
		row.IsChanged = off;

		row.Caps = Kept(row.Caps, CapsFor(chord, off ? Tone.New : Tone.Plain));

		row.KeyText = off
			? Localiser.Text(SettingsStringKeys.ShortcutsDisabled)
			: SalesText.Chord(Localiser, chord);

		if (off) row.WasText = Localiser.Text(KeyboardStringKeys.EditWas, new Dictionary<string, string>
		{
			["key"] = SalesText.Chord(Localiser, row.Method.Value.Chord),
		});
	}

	private void DrawCommand(ShortcutEditRowViewModel row, bool capturing, bool owner, bool other)
	{
		var chord = CurrentChord(row.Command);
		var shipped = ShippedChord(row.Command);
		var changed = pending.Any(each => each.Command == row.Command);

		row.IsChanged = changed;
		row.IsOff = !chord.IsPresent;

		if (changed) row.WasText = Localiser.Text(KeyboardStringKeys.EditWas, new Dictionary<string, string>
		{
			["key"] = SalesText.Chord(Localiser, shipped),
		});

		// A row that owns a clash shows the key it asked for, not its current key, along with the
		// clash question.
		if (owner && clash is { } card)
		{
			row.Caps = Kept(row.Caps, CapsFor(card.Chord, Tone.New));
			row.KeyText = SalesText.Chord(Localiser, card.Chord);

			DrawClash(row, card);
			return;
		}

		if (capturing)
		{
			row.Caps = NoCaps;
			// The slot shows the refused key in red only while a real key was refused. An empty
			// chord falls back to the prompt.
			row.SlotIsBad = refusal is not null && refusedChord.IsPresent;
			row.SlotText = row.SlotIsBad ? SalesText.Chord(Localiser, refusedChord) : Localiser.Text(KeyboardStringKeys.EditPressKey);
			row.KeyText = Localiser.Text(KeyboardStringKeys.EditorCapturing);

			if (refusal is { } reason)
			{
				row.SayText = Localiser.Text(reason);
				row.SayIsBad = true;
				return;
			}

			row.SayText = Localiser.Text(KeyboardStringKeys.EditCaptureNote, new Dictionary<string, string>
			{
				// A row under its screen's heading shows no place; the note names the command's own.
				["place"] = row.PlaceText.Length > 0 ? row.PlaceText : ShortcutPlaceText.OfCommand(Localiser, row.Command),
			});
			return;
		}

		// Red marks a holder in the open clash; that takes precedence over the new-key tone for a
		// changed row.
		row.Caps = Kept(row.Caps, CapsFor(chord, other ? Tone.Bad : changed ? Tone.New : Tone.Plain));

		row.KeyText = chord.IsPresent
			? SalesText.Chord(Localiser, chord)
			: Localiser.Text(SettingsStringKeys.ShortcutsDisabled);
	}

	/// <summary>The clash question on the row that asked for the key: title, hint and options.</summary>
	private void DrawClash(ShortcutEditRowViewModel row, ShortcutClash card)
	{
		var key = SalesText.Chord(Localiser, card.Chord);
		var mine = row.Name;
		var other = string.Join(", ", card.Commands.Select(NameOf));

		if (card.Method is { } method)
		{
			var named = MethodName(method);

			row.ClashTitle = Localiser.Text(KeyboardStringKeys.ClashTitleMethod, new Dictionary<string, string>
			{
				["key"] = key,
				["other"] = named,
			});

			row.ClashHint = Localiser.Text(KeyboardStringKeys.ClashNoSwap);
			row.ClashOptions = Options(card, key, mine, named);
			return;
		}

		row.ClashTitle = Localiser.Text(KeyboardStringKeys.ClashTitle, new Dictionary<string, string>
		{
			["key"] = key,
			["other"] = other,
			// The place is the holder's, where the key already works, not the edited command's.
			["place"] = string.Join(", ", card.Commands.Select(each => ShortcutPlaceText.OfCommand(Localiser, each)).Distinct()),
		});

		row.ClashHint = Localiser.Text(KeyboardStringKeys.ClashHint);
		row.ClashOptions = Options(card, key, mine, other);
	}

	private List<ShortcutClashOption> Options(ShortcutClash card, string key, string mine, string other)
	{
		var options = new List<ShortcutClashOption>();

		for (var at = 0; at < clashKinds.Count; at++)
		{
			var selected = at == clashChoice;

			options.Add(clashKinds[at] switch
			{
				ShortcutEditorViewModel.ClashKind.Swap => new ShortcutClashOption(
					Localiser.Text(KeyboardStringKeys.ClashSwap),
					Localiser.Text(KeyboardStringKeys.ClashSwapSub, new Dictionary<string, string>
					{
						["command"] = mine,
						["key"] = key,
						["other"] = other,
						["old"] = SalesText.Chord(Localiser, card.OldChord),
					}),
					AfterName: other,
					AfterKeys: CapsFor(card.OldChord, Tone.Plain),
					IsSelected: selected,
					Index: at),

				ShortcutEditorViewModel.ClashKind.TurnOff => new ShortcutClashOption(
					Localiser.Text(KeyboardStringKeys.ClashOff, new Dictionary<string, string>
					{
						["key"] = key,
						["command"] = mine,
						["other"] = other,
					}),
					Localiser.Text(KeyboardStringKeys.ClashOffSub, new Dictionary<string, string> { ["other"] = other }),
					AfterName: other,
					AfterKeys: CapsFor(ShortcutChord.None, Tone.Plain),
					IsSelected: selected,
					Index: at),

				ShortcutEditorViewModel.ClashKind.TakeFromMethod => new ShortcutClashOption(
					Localiser.Text(KeyboardStringKeys.ClashOffMethod, new Dictionary<string, string>
					{
						["key"] = key,
						["command"] = mine,
						["other"] = other,
					}),
					Localiser.Text(KeyboardStringKeys.ClashOffMethodSub, new Dictionary<string, string> { ["other"] = other }),
					AfterName: other,
					AfterKeys: CapsFor(ShortcutChord.None, Tone.Plain),
					IsSelected: selected,
					Index: at),

				_ => new ShortcutClashOption(
					Localiser.Text(KeyboardStringKeys.ClashOther),
					Localiser.Text(KeyboardStringKeys.ClashOtherSub),
					string.Empty,
					[],
					selected,
					at),
			});
		}

		return options;
	}

	private string MethodName(TenderShortcut method) => method.CustomName.Length > 0
		? method.CustomName
		: method.NameKey.Length > 0
			? Localiser.Text(ResourceKey.For(method.NameKey))
			: string.Empty;

	public async Task<ShortcutEditOutcome> SaveAsync(CancellationToken cancellationToken = default)
	{
		saving = true;
		Notify(nameof(CanSaveNow));

		try
		{
			var count = UnsavedCount;

			ShortcutEditResult result;

			try
			{
				result = await editing.SaveAsync(pending, [.. clearedBy.Keys], cancellationToken);
			}
			// A failed save is the operator's to retry; a cancel or running out of memory unwinds as usual.
			catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
			{
				Say(Localiser.Text(KeyboardStringKeys.EditSaveFailed));
				return ShortcutEditOutcome.Failed;
			}

			switch (result.Outcome)
			{
				case ShortcutEditOutcome.Saved:
					// A save makes the pending set the new baseline, so UnsavedCount falls to
					// zero.
					stored = [.. pending];
					clearedBy.Clear();

					statusKind = StatusKind.None;
					status = string.Empty;
					leaveQuestion = false;

					Recompute();

					Saved?.Invoke(this, count);
					break;

				case ShortcutEditOutcome.NotPermitted:
					Say(Localiser.Text(SettingsStringKeys.ShortcutsNotPermitted));
					break;

				case ShortcutEditOutcome.Conflicts:
					// Recompute first checks pending; when the store reports conflicts, they then
					// replace the local ones and the status comes from the store.
					Recompute();
					if (result.Conflicts is { Count: > 0 } reported)
					{
						conflicts = reported;
						statusKind = StatusKind.Conflict;
						status = Localiser.Text(SettingsStringKeys.ShortcutsConflict, new Dictionary<string, string>
						{
							["key"] = SalesText.Chord(Localiser, reported[0].Chord),
							["commands"] = string.Join(", ", reported[0].Commands.Select(NameOf)),
						});
						PublishState();
					}
					break;

				case ShortcutEditOutcome.Unusable:
					unusable = result.Rejected ?? [];

					Say(Localiser.Text(KeyboardStringKeys.EditorUnusable, new Dictionary<string, string>
					{
						["commands"] = string.Join(", ", unusable.Select(NameOf)),
					}));
					break;

				// Any other outcome is read as a refused method key, named by result.MethodUid.
				default:
					Say(Localiser.Text(KeyboardStringKeys.MethodKeyRefused, new Dictionary<string, string>
					{
						["method"] = MethodNameOf(result.MethodUid),
					}));
					break;
			}

			return result.Outcome;
		}
		finally
		{
			// The finally resets saving on every path, failures included, so Save becomes
			// available again.
			saving = false;
			Notify(nameof(CanSaveNow));
		}
	}

	private TenderShortcut? FindMethod(Guid uid)
	{
		foreach (var each in Localiser.Keyboard.Tender) if (each.MethodUid == uid) return each;

		return null;
	}

	private string MethodNameOf(Guid uid) => FindMethod(uid) is { } method ? MethodName(method) : string.Empty;

	private void Say(string text)
	{
		statusKind = StatusKind.Message;
		status = text;

		Notify(nameof(Status));
		Notify(nameof(HasStatus));
		Notify(nameof(ShowsStatus));
	}

	/// <summary>
	/// Asks before leaving with unsaved edits. True when nothing is unsaved, so the leave may go ahead.
	/// </summary>
	public bool RequestLeave()
	{
		// With nothing unsaved, no question is asked and the caller may leave straight away.
		if (!HasUnsavedEdits) return true;

		leaveQuestion = true;
		LeaveBody = Localiser.Plural(KeyboardStringKeys.LeaveBody, UnsavedCount);

		Notify(nameof(ShowsLeaveQuestion));
		Notify(nameof(LeaveBody));

		return false;
	}

	public void KeepEditing()
	{
		leaveQuestion = false;
		Notify(nameof(ShowsLeaveQuestion));
	}

	public void DiscardAndLeave()
	{
		Discard();

		Notify(nameof(ShowsLeaveQuestion));
		Left?.Invoke(this, EventArgs.Empty);
	}

	public async Task SaveAndLeaveAsync(CancellationToken cancellationToken = default)
	{
		var outcome = await SaveAsync(cancellationToken);

		if (outcome is ShortcutEditOutcome.Saved)
		{
			Notify(nameof(ShowsLeaveQuestion));
			Left?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			// Nothing was lost, so the question closes and the status says what went wrong.
			leaveQuestion = false;
			Notify(nameof(ShowsLeaveQuestion));
		}
	}

	/// <summary>Takes Escape — the strongest step first — and reports whether anything was waiting on it.</summary>
	public bool HandleEscape()
	{
		// Escape closes one layer per press, in this order: the leave question, then the capture,
		// then the clash, then the key search.
		if (leaveQuestion)
		{
			KeepEditing();
			return true;
		}

		if (IsCapturing)
		{
			CancelCapture();
			return true;
		}

		if (clash is not null)
		{
			CancelClash();
			return true;
		}

		if (finding)
		{
			EndFindByKey();
			return true;
		}

		return false;
	}

	public void BeginFindByKey()
	{
		capturing = 0;
		clash = null;

		finding = true;
		foundChord = default;
		foundHits = [];

		Localiser.Keyboard.BeginCapturing(OnScreen);

		RefreshRows();
		NotifyFinding();
	}

	public void EndFindByKey()
	{
		finding = false;
		foundChord = default;
		foundHits = [];

		Localiser.Keyboard.IsCapturing = false;
		NotifyFinding();
	}

	/// <summary>
	/// Lists every command and payment method that answers to <paramref name="chord"/>. False when the
	/// list is not finding or the chord is empty, so the caller can route the key somewhere else.
	/// </summary>
	public bool TryFindByKey(ShortcutChord chord)
	{
		// An empty chord is turned down, so the caller can send that key somewhere else.
		if (!finding || !chord.IsPresent) return false;

		foundChord = chord;

		var (commands, tender) = ShortcutClashes.HoldersOf(chord, pending, Localiser.Keyboard);

		var hits = new List<ShortcutFoundHit>();

		foreach (var binding in commands)
		{
			// Method rows are skipped, so a command hit never picks up a payment method row.
			var row = built.FirstOrDefault(each => each.Kind is not ShortcutEditKind.Method && each.Command == binding.Command);

			hits.Add(new ShortcutFoundHit(
				binding.Command,
				row?.Name ?? Localiser.Text(SalesText.KeyFor(binding.Command)),
				row?.PlaceText ?? string.Empty,
				row?.CanChange ?? false));
		}

		if (tender is { } shortcut)
		{
			// A payment method hit carries command 0 and can never be changed from here.
			hits.Add(new ShortcutFoundHit(0, Localiser.Text(KeyboardStringKeys.TenderMethod,
				new Dictionary<string, string> { ["method"] = MethodName(shortcut) }),
				Localiser.Text(KeyboardStringKeys.PlaceCounter),
				CanChange: false));
		}

		foundHits = hits;

		var pressed = SalesText.Chord(Localiser, chord);

		FoundTitle = hits.Count is 0
			? Localiser.Text(KeyboardStringKeys.FoundNone, new Dictionary<string, string> { ["key"] = pressed })
			: Localiser.Plural(KeyboardStringKeys.FoundTitle, hits.Count, new Dictionary<string, string> { ["key"] = pressed });

		FoundHint = Localiser.Text(KeyboardStringKeys.FoundHint);

		NotifyFinding();
		return true;
	}

	/// <summary>Raises every property the key search shows.</summary>
	private void NotifyFinding()
	{
		Notify(nameof(IsFinding));
		Notify(nameof(HasFound));
		Notify(nameof(FoundKeys));
		Notify(nameof(FoundTitle));
		Notify(nameof(FoundHits));
		Notify(nameof(FoundHint));
	}

	protected override void Resolve()
	{
		ChangeLabel = Localiser.Text(KeyboardStringKeys.EditorChange);
		PutBackLabel = Localiser.Text(KeyboardStringKeys.EditPutBack);
		TurnOffLabel = Localiser.Text(KeyboardStringKeys.EditTurnOff);
		CancelLabel = Localiser.Text(KeyboardStringKeys.EditCancel);
		DiscardLabel = Localiser.Text(KeyboardStringKeys.EditDiscard);
		SaveLabel = Localiser.Text(KeyboardStringKeys.EditSave);
		RestoreLabel = Localiser.Text(KeyboardStringKeys.EditRestore);
		ApplyLabel = Localiser.Text(KeyboardStringKeys.ClashApply);
		WaitingLabel = Localiser.Text(KeyboardStringKeys.EditWaiting);
		WayToPayLabel = Localiser.Text(KeyboardStringKeys.EditWayToPay);
		CannotChangeLabel = Localiser.Text(KeyboardStringKeys.EditCannotChange);
		ColumnWhere = Localiser.Text(KeyboardStringKeys.EditorColumnWhere);
		ColumnCommand = Localiser.Text(SettingsStringKeys.ShortcutsColumnCommand);
		ColumnKey = Localiser.Text(SettingsStringKeys.ShortcutsColumnKey);
		LeaveTitle = Localiser.Text(KeyboardStringKeys.LeaveTitle);
		LeaveKeepLabel = Localiser.Text(KeyboardStringKeys.LeaveKeep);
		LeaveDiscardLabel = Localiser.Text(KeyboardStringKeys.LeaveDiscard);
		LeaveSaveLabel = Localiser.Text(KeyboardStringKeys.LeaveSave);
		EscKey = Localiser.Text(StringKeys.SalesKeyEscape);
		EnterKey = Localiser.Text(StringKeys.SalesKeyEnter);

		// Labels resolve before the first build too; rows are drawn only once there are rows.
		if (isBuilt) RefreshRows();
	}

	private readonly record struct RowMark(
		bool IsCapturing,
		bool HasClash,
		bool IsOther,
		bool IsChanged,
		bool IsOff,
		bool OffersTurnOff,
		bool SlotIsBad,
		bool SayIsBad,
		string Name,
		string PlaceText,
		string KeyText,
		string WasText,
		string SayText,
		string SlotText,
		string ClashTitle,
		string ClashHint,
		string NoteText,
		string ChangeLabel,
		string PutBackLabel,
		string TurnOffLabel,
		string CancelLabel,
		string ApplyLabel,
		string EscKey,
		string EnterKey,
		IReadOnlyList<ShortcutEditCap> Caps,
		int ClashCount,
		int ClashChoice);

	private enum StatusKind
	{
		None,
		Conflict,
		Message,
	}

	private enum ClashKind
	{
		Swap,
		TurnOff,
		TakeFromMethod,
		Other,
	}

	private enum Tone
	{
		Plain,
		New,
		Bad,
		Dim,
	}
}
