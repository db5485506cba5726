using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using FluentIcons.Common;

using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A searchable picker: a text box that narrows a list of options shown in a popover, and shows
/// the chosen option's title while nothing is being typed. Typing narrows the list without
/// touching the chosen value. The host can supply its own results through <see cref="Options"/>,
/// or have them narrowed here by setting <see cref="FiltersLocally"/>.
/// </summary>
[TemplatePart(FramePart, typeof(Border))]
[PseudoClasses(OpenPseudoClass, ChosenPseudoClass, PlainPseudoClass)]
public sealed partial class PickerBox : TemplatedControl, IPopoverOwner
{
	public static readonly StyledProperty<IEnumerable<PickerOption>?> OptionsProperty =
		AvaloniaProperty.Register<PickerBox, IEnumerable<PickerOption>?>(nameof(Options));

	public static readonly StyledProperty<PickerOption?> SelectedOptionProperty =
		AvaloniaProperty.Register<PickerBox, PickerOption?>(nameof(SelectedOption), defaultBindingMode: BindingMode.TwoWay);

	public static readonly StyledProperty<string?> SearchTextProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(SearchText), defaultBindingMode: BindingMode.TwoWay);

	public static readonly StyledProperty<string?> PlaceholderProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(Placeholder));

	public static readonly StyledProperty<Symbol> IconProperty =
		AvaloniaProperty.Register<PickerBox, Symbol>(nameof(Icon), (Symbol)253);

	public static readonly StyledProperty<bool> IsPlainProperty =
		AvaloniaProperty.Register<PickerBox, bool>(nameof(IsPlain));

	public static readonly StyledProperty<string?> NoResultsTextProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(NoResultsText));

	/// <summary>The text of the first action row, e.g. "New customer".</summary>
	public static readonly StyledProperty<string?> ActionTextProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(ActionText));

	/// <summary>The text of the second action row, when the host has one to give.</summary>
	public static readonly StyledProperty<string?> SecondActionTextProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(SecondActionText));

	public static readonly StyledProperty<bool> ActionOnNoResultsProperty =
		AvaloniaProperty.Register<PickerBox, bool>(nameof(ActionOnNoResults));

	public static readonly StyledProperty<string?> ClearLabelProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(ClearLabel));

	/// <summary>
	/// The name of what the box picks (e.g. "customers"), handed to the list together with
	/// <see cref="NoResultsText"/>.
	/// </summary>
	public static readonly StyledProperty<string?> BoxNameProperty =
		AvaloniaProperty.Register<PickerBox, string?>(nameof(BoxName));

	/// <summary>
	/// When on, the options are narrowed here by what has been typed; off for a host that
	/// narrows them itself.
	/// </summary>
	public static readonly StyledProperty<bool> FiltersLocallyProperty =
		AvaloniaProperty.Register<PickerBox, bool>(nameof(FiltersLocally), true);

	public static readonly StyledProperty<bool> IsOpenProperty =
		AvaloniaProperty.Register<PickerBox, bool>(nameof(IsOpen), false, defaultBindingMode: BindingMode.TwoWay);

	/// <summary>
	/// Every option the box can show; pinned ones always follow the matches.
	/// </summary>
	public IEnumerable<PickerOption>? Options
	{
		get => GetValue(OptionsProperty);
		set => SetValue(OptionsProperty, value);
	}

	public PickerOption? SelectedOption
	{
		get => GetValue(SelectedOptionProperty);
		set => SetValue(SelectedOptionProperty, value);
	}

	public string? SearchText
	{
		get => GetValue(SearchTextProperty);
		set => SetValue(SearchTextProperty, value);
	}

	public string? Placeholder
	{
		get => GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	public Symbol Icon
	{
		get => GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public bool IsPlain
	{
		get => GetValue(IsPlainProperty);
		set => SetValue(IsPlainProperty, value);
	}

	public string? NoResultsText
	{
		get => GetValue(NoResultsTextProperty);
		set => SetValue(NoResultsTextProperty, value);
	}

	public string? ActionText
	{
		get => GetValue(ActionTextProperty);
		set => SetValue(ActionTextProperty, value);
	}

	public string? SecondActionText
	{
		get => GetValue(SecondActionTextProperty);
		set => SetValue(SecondActionTextProperty, value);
	}

	public bool ActionOnNoResults
	{
		get => GetValue(ActionOnNoResultsProperty);
		set => SetValue(ActionOnNoResultsProperty, value);
	}

	/// <summary>The trimmed text that was typed when an action was requested.</summary>
	public string? ActionQuery { get; private set; }

	public string? ClearLabel
	{
		get => GetValue(ClearLabelProperty);
		set => SetValue(ClearLabelProperty, value);
	}

	public string? BoxName
	{
		get => GetValue(BoxNameProperty);
		set => SetValue(BoxNameProperty, value);
	}

	public bool FiltersLocally
	{
		get => GetValue(FiltersLocallyProperty);
		set => SetValue(FiltersLocallyProperty, value);
	}

	public bool IsOpen
	{
		get => GetValue(IsOpenProperty);
		set => SetValue(IsOpenProperty, value);
	}

	/// <summary>The options matching the field's text — the host's own results when it supplied them.</summary>
	public IReadOnlyList<PickerOption> Matches => matches;

	/// <summary>True when the list is open and nothing in it matches, so "No results" is what shows.</summary>
	public bool ShowNoResults => showNoResults;

	/// <summary>Whether there is a choice to clear: one is chosen, the box is enabled and not plain.</summary>
	public bool CanClear => canClear;

	/// <summary>The text the box is showing, which is the choice's title while nothing is being typed.</summary>
	public string DisplayText => displayText;

	/// <summary>The option the list's cursor is on.</summary>
	public PickerOption? HighlightedOption => model.HighlightedOption;

	/// <summary>
	/// The list model the open popover's panel is bound to, reading and writing this box's own state.
	/// </summary>
	public PickerListModel Model => model;

	public TextBox? Box => box;

	/// <summary>
	/// Raised whenever <see cref="SelectedOption"/> changes.
	/// </summary>
	public event EventHandler<RoutedEventArgs>? SelectionChanged
	{
		add => AddHandler(SelectionChangedEvent, value);
		remove => RemoveHandler(SelectionChangedEvent, value);
	}

	public void Choose(PickerOption option)
	{
		// A null option throws, so clearing goes through ClearSelection instead.
		ArgumentNullException.ThrowIfNull(option);
		// Set while still editing, the choice does not touch the box; EndEditing then writes the
		// new title.
		SelectedOption = option;
		EndEditing();
	}

	public void ClearSelection()
	{
		// Clearing also ends editing, so any typed text is dropped.
		SelectedOption = null;
		EndEditing();
	}

	/// <summary>
	/// Raised when the first action row is chosen, once the list has closed; what was typed is
	/// in <see cref="ActionQuery"/>.
	/// </summary>
	public event EventHandler? ActionRequested;

	/// <summary>The second action row's counterpart to <see cref="ActionRequested"/>.</summary>
	public event EventHandler? SecondActionRequested;

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);
		// Unhooks the previous template's parts before the new ones are found, so a reapplied
		// template does not leave handlers on old parts.
		Detach();
		box = e.NameScope.Find<TextBox>(BoxPart);
		frame = e.NameScope.Find<Border>(FramePart);
		clear = e.NameScope.Find<Button>(ClearPart);
		if (box is not null)
		{
			box.PropertyChanged += OnBoxPropertyChanged;
			box.LostFocus += OnBoxLostFocus;
			box.GotFocus += OnBoxGotFocus;
		}

		if (frame is not null)
		{
			frame.PointerPressed += OnFramePressed;
			frame.PropertyChanged += OnFramePropertyChanged;
		}

		if (clear is not null) clear.Click += OnClearClicked;
		// Goes through WriteBox, so putting the text back is not taken for typing.
		WriteBox(isEditing ? (box?.Text ?? string.Empty) : SelectedOption?.Title ?? string.Empty);
		Refilter();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Stopping the timer keeps a late tick from writing SearchText after the control has left
		// the tree.
		debounce.Stop();
		openIn?.Hide(this, false);
		base.OnDetachedFromVisualTree(e);
	}

	protected override void OnGotFocus(FocusChangedEventArgs e)
	{
		base.OnGotFocus(e);
		// Focus that lands on the control itself is passed on to its text box
		if (Equals(e.Source, this)) box?.Focus(e.NavigationMethod);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == OptionsProperty)
		{
			ObserveOptions(change.GetNewValue<IEnumerable<PickerOption>?>());
			Refilter();
		}
		else if (change.Property == FiltersLocallyProperty)
		{
			Refilter();
		}
		else if (change.Property == NoResultsTextProperty || change.Property == BoxNameProperty)
		{
			model.SetWords(NoResultsText, BoxName);
		}
		else if (change.Property == ActionTextProperty)
		{
			model.SetAction(ActionText);
		}
		else if (change.Property == SecondActionTextProperty)
		{
			model.SetSecondAction(SecondActionText);
		}
		else if (change.Property == ActionOnNoResultsProperty)
		{
			model.SetActionOnNoResults(ActionOnNoResults);
		}
		else if (change.Property == SelectedOptionProperty)
		{
			PseudoClasses.Set(ChosenPseudoClass, SelectedOption is not null);
			UpdateCanClear();
			// While the user is typing, a change of choice leaves their text in place; EndEditing
			// writes the title later.
			if (!isEditing) WriteBox(SelectedOption?.Title ?? string.Empty);
			RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
		}
		else if (change.Property == IsEnabledProperty)
		{
			UpdateCanClear();
		}
		else if (change.Property == IsPlainProperty)
		{
			PseudoClasses.Set(PlainPseudoClass, IsPlain);
			UpdateCanClear();
		}
		else if (change.Property == IsOpenProperty)
		{
			PseudoClasses.Set(OpenPseudoClass, IsOpen);
			if (IsOpen)
			{
				Refilter();
				// The cursor starts on the current choice only when nothing is being typed.
				if (!isEditing) model.PlaceCursorOn(SelectedOption);
				if (!ShowList())
				{
					// SetCurrentValue turns the list back off without replacing a binding on
					// IsOpen, when the popover could not be shown.
					SetCurrentValue(IsOpenProperty, false);
					return;
				}
			}
			else
			{
				openIn?.Hide(this, false);
				// Closing without choosing puts the chosen title back in the box
				if (isEditing) EndEditing();
			}
		}
		else if (change.Property == SearchTextProperty)
		{
			AdoptHostSearchText(change.GetNewValue<string?>() ?? string.Empty);
		}
		else if (change.Property == IsEffectivelyEnabledProperty)
		{
			// A box that is disabled while its list is open closes the list
			if (change.NewValue is bool enabled && !enabled && openIn is not null) IsOpen = false;
		}
	}

	/// <summary>
	/// Scrolls the open list to its cursor.
	/// </summary>
	public void OnPopoverOpened()
	{
		if (openIn?.OpenSurface is PickerListPanel panel) panel.ScrollToCursor();
	}

	/// <summary>
	/// Called once the popover has closed: closes the box and, if asked, hands focus back to
	/// the text box.
	/// </summary>
	public void OnPopoverClosed(bool restoreFocus)
	{
		// openIn is cleared before IsOpen is reset, so the close branch of OnPropertyChanged finds
		// no popover to hide again.
		openIn = null;
		if (IsOpen) IsOpen = false;
		if (restoreFocus) box?.Focus();
	}

	private void Detach()
	{
		if (box is not null)
		{
			box.PropertyChanged -= OnBoxPropertyChanged;
			box.LostFocus -= OnBoxLostFocus;
			box.GotFocus -= OnBoxGotFocus;
		}

		if (frame is not null)
		{
			frame.PointerPressed -= OnFramePressed;
			frame.PropertyChanged -= OnFramePropertyChanged;
		}

		if (clear is not null) clear.Click -= OnClearClicked;
	}

	private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
	{
		if (!IsEnabled) return;
		// Backspace on an empty or wholly selected box drops the choice; the arrows move through
		// the list (Down opens it), Enter chooses and Escape gives up editing
		switch (e.Key)
		{
			case Key.Back when SelectedOption is not null && BoxIsEmptyOrWhollySelected():
				ClearSelection();
				e.Handled = true;
				break;
			case Key.Up when IsOpen:
				MoveCursor(-1);
				e.Handled = true;
				break;
			// Down needs no open list; the first press opens it, later presses move the cursor.
			case Key.Down:
				if (!IsOpen) IsOpen = true;
				else MoveCursor(1);
				e.Handled = true;
				break;
			case Key.Enter when IsOpen:
				// Enter is handled even with no highlighted row, so it never reaches other
				// handlers while the list is open.
				if (HighlightedOption is { } option) Choose(option);
				e.Handled = true;
				break;
			case Key.Escape when IsOpen:
				EndEditing();
				e.Handled = true;
				break;
		}
	}

	private bool BoxIsEmptyOrWhollySelected()
	{
		if (box is null) return false;
		var text = box.Text ?? string.Empty;
		// && binds tighter than ||. This reads as "empty, or (not editing and the selection spans
		// the whole text)". For example, the title "Anna" selected from 0 to 4 counts. While
		// typing, selecting all and pressing Backspace deletes text instead of the choice.
		return text.Length == 0
			|| !isEditing && Math.Min(box.SelectionStart, box.SelectionEnd) == 0
			&& Math.Max(box.SelectionStart, box.SelectionEnd) == text.Length;
	}

	private void OnBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		if (e.Property != TextBox.TextProperty || writingBox) return;
		// Only a keystroke flips this box into editing mode: reading the chosen title back when
		// the control is first bound is not the user typing
		var text = e.GetNewValue<string?>() ?? string.Empty;
		SetDisplayText(text);
		isEditing = true;
		// isEditing is set before opening, so the refilter run by the IsOpen change already uses
		// the typed query. The call below covers a list that was already open.
		IsOpen = true;
		Refilter();
		debounce.Stop();
		// Stop then Start restarts the wait on every keystroke, so the host only hears of the text
		// once typing pauses.
		debounce.Start();
	}

	private void OnDebounceTick(object? sender, EventArgs e)
	{
		debounce.Stop();
		// Hands the typed text to the host once typing pauses
		var text = isEditing ? box?.Text ?? string.Empty : string.Empty;
		// The host's SearchText handler finds this text already in the box and does nothing, so
		// writing it does not loop back.
		if (!string.Equals(SearchText ?? string.Empty, text, StringComparison.Ordinal)) SearchText = text;
	}

	private void OnBoxGotFocus(object? sender, FocusChangedEventArgs e)
	{
		// Focusing the box selects the chosen title, ready to be typed over
		SelectAllWhenFocused();
	}

	/// <summary>
	/// Posted rather than done on the spot, so the selection is made once the focus change
	/// has finished.
	/// </summary>
	private void SelectAllWhenFocused()
	{
		if (isEditing || box is null) return;
		Dispatcher.UIThread.Post(() =>
		{
			// Rechecked when the post runs, since typing or a focus change may have come first.
			if (!isEditing && box.IsFocused) box.SelectAll();
		});
	}

	private void OnBoxLostFocus(object? sender, RoutedEventArgs e)
	{
		// Clicking a row moves focus into the popover, which must not be read as leaving
		if (openIn is { Owner: var owner, OpenSurface: { IsPointerOver: true } } && ReferenceEquals(owner, this))
		{
			return;
		}

		// Closing the list ends editing through the IsOpen change; when it is already closed,
		// editing is ended directly.
		if (IsOpen)
		{
			IsOpen = false;
		}
		else
		{
			EndEditing();
		}
	}

	private void OnFramePressed(object? sender, PointerPressedEventArgs e)
	{
		if (!IsEnabled) return;
		box?.Focus();
		if (!IsOpen) IsOpen = true;
	}

	private void OnFramePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		// Any change of the frame's bounds resizes an open list to match.
		if (e.Property == Visual.BoundsProperty) UpdateWidth();
	}

	private void OnClearClicked(object? sender, RoutedEventArgs e)
	{
		ClearSelection();
		box?.Focus();
	}

	private void OnChoiceRequested(PickerOption option)
	{
		Choose(option);
		// The field is handed its focus back once the choice is in
		box?.Focus();
	}

	private void OnActionRequested()
	{
		// ActionQuery is read before the list closes, because closing ends editing and writes the
		// chosen title back into the box. Read afterwards, it would hold that title instead of
		// what was typed.
		ActionQuery = isEditing ? box?.Text?.Trim() ?? string.Empty : string.Empty;
		// Closes without replacing a binding on IsOpen. The event below is raised only once the
		// list is shut.
		SetCurrentValue(IsOpenProperty, false);
		ActionRequested?.Invoke(this, EventArgs.Empty);
	}

	private void OnSecondActionRequested()
	{
		ActionQuery = isEditing ? box?.Text?.Trim() ?? string.Empty : string.Empty;
		SetCurrentValue(IsOpenProperty, false);
		SecondActionRequested?.Invoke(this, EventArgs.Empty);
	}

	private void MoveCursor(int delta) => model.Move(delta);

	private bool ShowList()
	{
		// A false return makes the IsOpen handler switch the list back off.
		if (!IsEffectivelyVisible || !IsEffectivelyEnabled) return false;
		var surface = PopoverLayer.For(this);
		if (surface is null) return false;
		model.SetWords(NoResultsText, BoxName);
		var panel = surface.Surface(() => new PickerListPanel());
		panel.DataContext = model;
		// Falls back to the control's own width while the frame has not been laid out.
		panel.Width = frame is { Bounds.Width: > 0 } ? frame.Bounds.Width : Bounds.Width;
		if (!surface.Show(this, this, panel, PopoverAlignment.Start, true, true, false))
		{
			return false;
		}

		// openIn is set only once the popover is really shown. Other handlers take a non-null
		// openIn to mean the list is up.
		openIn = surface;
		return true;
	}

	private void ObserveOptions(IEnumerable<PickerOption>? next)
	{
		// Drops the old collection's handler, so a replaced options list no longer triggers
		// refilters.
		if (observedOptions is not null) observedOptions.CollectionChanged -= OnOptionsCollectionChanged;
		observedOptions = next as INotifyCollectionChanged;
		if (observedOptions is not null) observedOptions.CollectionChanged += OnOptionsCollectionChanged;
	}

	private void OnOptionsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		// Changes while closed are ignored, because opening the list refilters anyway. The flag
		// folds a burst of changes into one posted refilter.
		if (!IsOpen || optionsRefilterPosted) return;
		optionsRefilterPosted = true;
		// One refilter for a burst of changes, posted at Send priority
		Dispatcher.UIThread.Post(() =>
		{
			optionsRefilterPosted = false;
			Refilter();
		}, DispatcherPriority.Send);
	}

	/// <summary>
	/// Narrows the field's options by what has been typed, pinned rows last, and hands the
	/// result to the list model.
	/// </summary>
	private void Refilter()
	{
		var query = isEditing ? box?.Text?.Trim() ?? string.Empty : string.Empty;
		var source = Options ?? Array.Empty<PickerOption>();
		// Source is enumerated twice, once for pinned rows and once for the rest.
		var pinned = source.Where(static option => option.Pinned).ToArray();
		// Pinned rows stay outside the cap of 200 and always come after the matches
		var candidates = source.Where(static option => !option.Pinned);
		if (FiltersLocally && query.Length > 0)
		{
			// Matches title or detail anywhere, ignoring case by the current culture, against the
			// trimmed query; "ann" finds "Anna".
			candidates = candidates.Where(option => option.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
				|| option.Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase));
		}

		var filtered = new List<PickerOption>();
		// Pinned rows take their share of the 200 first. With 3 pinned rows, up to 197 matches are
		// kept, for 200 in all. Math.Max stops the count going negative when more than 200 rows
		// are pinned; every pinned row is still added.
		filtered.AddRange(candidates.Take(Math.Max(0, 200 - pinned.Length)));
		filtered.AddRange(pinned);
		var next = filtered.ToArray();
		// Compares item by item by reference, so a rebuilt list holding the same options keeps the
		// old instance and raises no change.
		if (!SameSequence(matches, next)) SetAndRaise(MatchesProperty, ref matches, next);
		// "No results" shows only while the list is open.
		var noResults = IsOpen && matches.Count == 0;
		SetAndRaise(ShowNoResultsProperty, ref showNoResults, noResults);
		model.SetShowNoResults(noResults);
		model.SetMatches(matches, SelectedOption);
	}

	private static bool SameSequence(IReadOnlyList<PickerOption> current, PickerOption[] next)
	{
		if (current.Count != next.Length) return false;
		for (var i = 0; i < next.Length; i++) if (!ReferenceEquals(current[i], next[i])) return false;
		return true;
	}

	private void EndEditing()
	{
		// Stopping the timer first keeps a pending tick from handing the thrown-away text to the
		// host after editing has ended.
		debounce.Stop();
		// isEditing is cleared first, so the IsOpen change below does not re-enter EndEditing, and
		// SelectAllWhenFocused does not return early.
		isEditing = false;
		WriteBox(SelectedOption?.Title ?? string.Empty);
		SelectAllWhenFocused();
		// Unsubmitted text is thrown away rather than left behind to filter the next surface,
		// which would otherwise open already narrowed to the text nobody chose this value for
		if (!string.IsNullOrEmpty(SearchText)) SearchText = string.Empty;
		if (IsOpen) IsOpen = false;
		// Runs last, with isEditing off, so the list is rebuilt from the full options rather than
		// the discarded query.
		Refilter();
	}

	/// <summary>
	/// Takes text the host writes to <see cref="SearchText"/> into the box as if it had been
	/// typed, unless it is empty or already there.
	/// </summary>
	private void AdoptHostSearchText(string text)
	{
		var current = isEditing ? box?.Text ?? string.Empty : string.Empty;
		// Empty host text never starts editing. This lets the box clear SearchText without
		// reopening a search.
		if (string.Equals(text, current, StringComparison.Ordinal) || text.Length == 0) return;
		// Text written by the host is treated as typed: it sets editing mode and narrows the list,
		// but does not open it.
		isEditing = true;
		WriteBox(text);
		Refilter();
	}

	/// <summary>
	/// Writes the box's text without the change being taken for typing.
	/// </summary>
	private void WriteBox(string text)
	{
		SetDisplayText(text);
		// DisplayText is updated even before the template supplies a box, and an unchanged text is
		// not written again.
		if (box is null || string.Equals(box.Text, text, StringComparison.Ordinal)) return;
		// The flag is reset in finally. If it stayed set after a throw, every later keystroke
		// would be ignored.
		writingBox = true;
		try
		{
			box.Text = text;
		}
		finally
		{
			writingBox = false;
		}
	}

	private void SetDisplayText(string text) => SetAndRaise(DisplayTextProperty, ref displayText, text);

	/// <summary>
	/// Re-evaluated whenever the choice, IsEnabled or IsPlain changes.
	/// </summary>
	private void UpdateCanClear() => SetAndRaise(CanClearProperty, ref canClear,
		SelectedOption is not null && IsEnabled && !IsPlain);

	private void UpdateWidth()
	{
		// Keeps the open list as wide as the frame
		if (openIn is not { Owner: var owner, OpenSurface: { } surface } || !ReferenceEquals(owner, this)) return;
		if (frame is not null) surface.Width = frame.Bounds.Width;
	}

	const string BoxPart = "PART_Box";
	const string FramePart = "PART_Frame";
	const string ClearPart = "PART_Clear";
	const string OpenPseudoClass = ":open";
	const string ChosenPseudoClass = ":chosen";
	const string PlainPseudoClass = ":plain";
	static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(150);

	private readonly DispatcherTimer debounce;

	/// <summary>
	/// The list model and the typing pause are the box's own; the keys are seen before the inner text box, so the
	/// arrows, Enter and Escape drive the list rather than the caret.
	/// </summary>
	public PickerBox()
	{
		matches = Array.Empty<PickerOption>();
		displayText = string.Empty;
		model = new PickerListModel();
		model.ChoiceRequested += OnChoiceRequested;
		model.ActionRequested += OnActionRequested;
		model.SecondActionRequested += OnSecondActionRequested;
		debounce = new DispatcherTimer { Interval = SearchDebounce };
		debounce.Tick += OnDebounceTick;
		AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
	}
	private readonly PickerListModel model;
	private IReadOnlyList<PickerOption> matches;
	private string displayText;
	private bool showNoResults;
	private bool canClear;
	private bool isEditing;
	private bool writingBox;
	private INotifyCollectionChanged? observedOptions;
	private bool optionsRefilterPosted;
	private PopoverLayer? openIn;
	private TextBox? box;
	private Button? clear;
	private Border? frame;

	public static readonly DirectProperty<PickerBox, IReadOnlyList<PickerOption>> MatchesProperty =
		AvaloniaProperty.RegisterDirect<PickerBox, IReadOnlyList<PickerOption>>(nameof(Matches), box => box.Matches);

	public static readonly DirectProperty<PickerBox, bool> ShowNoResultsProperty =
		AvaloniaProperty.RegisterDirect<PickerBox, bool>(nameof(ShowNoResults), box => box.ShowNoResults);

	public static readonly DirectProperty<PickerBox, bool> CanClearProperty =
		AvaloniaProperty.RegisterDirect<PickerBox, bool>(nameof(CanClear), box => box.CanClear);

	public static readonly DirectProperty<PickerBox, string> DisplayTextProperty =
		AvaloniaProperty.RegisterDirect<PickerBox, string>(nameof(DisplayText), box => box.DisplayText);

	public static readonly RoutedEvent<RoutedEventArgs> SelectionChangedEvent =
		RoutedEvent.Register<PickerBox, RoutedEventArgs>(nameof(SelectionChanged), RoutingStrategies.Bubble);
}
