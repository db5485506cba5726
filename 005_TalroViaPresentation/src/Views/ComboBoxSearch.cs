/*
 * Adds a type-to-filter search bar to the drop-down of non-editable ComboBoxes, once Install
 * registers two class handlers. Each time a ComboBox template is applied, a Session is built from
 * its popup. The Session moves the popup's ScrollViewer into a three-row grid, with the bar and a
 * no-results line above it, and is stored per ComboBox in a weak table. Opening the drop-down
 * resets the filter and the highlight. Typing splits the box text into normalised needles and
 * matches them against folded per-item texts. Rows that do not match are hidden through
 * SetCurrentValue and tracked, so Restore can show them again on close or detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Search;

namespace TalroVia.Presentation.Views;

/// <summary>Adds a filter box to the drop-down of Avalonia ComboBox controls.</summary>
public static partial class ComboBoxSearch
{
    /// <summary>
    /// A list gets the bar only when it has more items than this, unless it is marked Dynamic. For
    /// example, 4 items get no bar and 5 items do.
    /// </summary>
    public const int Threshold = 4;
    /// <summary>
    /// Folded row texts are reused across opens only when the list has more items than this.
    /// Smaller lists rebuild them on the first filtered keystroke of each open.
    /// </summary>
    public const int CacheFrom = 32;

    /// <summary>
    /// When true, any non-empty list gets the bar, whatever its size compared with Threshold.
    /// </summary>
    public static readonly AttachedProperty<bool> DynamicProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Dynamic", typeof(ComboBoxSearch));

    /// <summary>Opt-out marker for combos that should never get the search bar.</summary>
    public static readonly AttachedProperty<bool> DisabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Disabled", typeof(ComboBoxSearch));

    /// <summary>
    /// The template part searched for the drop-down popup; without it no Session is created.
    /// </summary>
    private const string PopupPart = "PART_Popup";
    /// <summary>
    /// These style classes go on the bar, box, glyph, no-results text and highlighted row, so
    /// themes can target them.
    /// </summary>
    private const string BarClass = "combo-search-bar";
    private const string BoxClass = "combo-search";
    private const string GlyphClass = "combo-search-glyph";
    private const string EmptyClass = "combo-search-empty";
    private const string ActiveRowClass = "combo-search-active";
    /// <summary>
    /// The number of visible rows that PageUp and PageDown move, clamped at either end of the
    /// filtered list.
    /// </summary>
    private const int PageStep = 8;

    /// <summary>
    /// Weak keys mean the table never keeps a ComboBox alive; its Session goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, Session> Sessions = [];
    /// <summary>
    /// Makes Install register its class handlers only once.
    /// </summary>
    private static bool installed;

    public static bool GetDynamic(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(DynamicProperty);
    }

    public static void SetDynamic(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(DynamicProperty, value);
    }

    public static bool GetDisabled(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(DisabledProperty);
    }

    public static void SetDisabled(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(DisabledProperty, value);
    }

    /// <summary>
    /// Class handlers reach every ComboBox, so controls need no wiring of their own. A combo
    /// templated before this call gets a Session only when its template is applied again.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<ComboBox>(OnTemplateApplied, RoutingStrategies.Direct);
        ComboBox.IsDropDownOpenProperty.Changed.AddClassHandler<ComboBox>(OnDropDownOpenChanged);
    }

    /// <summary>The item under the filter highlight while the search bar is active; false otherwise.</summary>
    public static bool TryGetHighlightedItem(ComboBox box, out object? item)
    {
        ArgumentNullException.ThrowIfNull(box);
        item = null;
        // Returns false when the combo has no Session, for example when its template had no popup
        // part.
        return Sessions.TryGetValue(box, out var session) && session.TryGetHighlighted(out item);
    }

    private static void OnTemplateApplied(ComboBox combo, TemplateAppliedEventArgs e)
    {
        // Only the combo's own template counts; the event raised by any other source is ignored.
        if (!ReferenceEquals(e.Source, combo)) return;
        // A re-templated combo gets a new Session. The old one is detached first, so its popup and
        // container handlers stop and any rows it hid are shown again.
        if (Sessions.TryGetValue(combo, out var previous)) previous.Detach();
        Sessions.Remove(combo);
        // TryCreate returns null when the popup or scroll viewer cannot be found, and that combo
        // then has no search.
        if (Session.TryCreate(combo, e.NameScope) is { } session) Sessions.Add(combo, session);
    }

    private static void OnDropDownOpenChanged(ComboBox combo, AvaloniaPropertyChangedEventArgs e)
    {
        if (!Sessions.TryGetValue(combo, out var session)) return;
        if (e.NewValue is true) session.Open(); else session.Close();
    }

    private static bool IsSearchable(ComboBox combo)
    {
        // Editable combos and combos marked Disabled never get the bar.
        if (GetDisabled(combo) || combo.IsEditable) return false;
        var count = combo.ItemCount;
        // Examples: 0 items never gets the bar; 3 items gets it only with Dynamic; 10 items always
        // gets it.
        return count > 0 && (GetDynamic(combo) || count > Threshold);
    }

    private static string Fold(string text)
    {
        // A null separator array splits on whitespace, and empty entries are dropped.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        // A single word is normalised directly, without going through the builder.
        if (parts.Length == 1) return SearchNormaliser.Normalise(parts[0]);
        // Each word is normalised and the words are rejoined with single spaces, dropping words
        // that normalise to nothing. For example, "  Foo   Bar " becomes the two normalised words
        // joined by one space.
        var folded = new StringBuilder(text.Length);
        foreach (var part in parts)
        {
            var piece = SearchNormaliser.Normalise(part);
            if (piece.Length == 0) continue;
            if (folded.Length > 0) folded.Append(' ');
            folded.Append(piece);
        }
        return folded.ToString();
    }

    private static string[] Needles(string typed)
    {
        // Splits the same way as Fold, but keeps the words apart, so each one is matched on its
        // own and in any order. Typing "bar foo" matches a row folded to "foo bar". Blank input
        // gives an empty array, which callers treat as no filter.
        var needles = new List<string>();
        foreach (var part in typed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var needle = SearchNormaliser.Normalise(part);
            if (needle.Length > 0) needles.Add(needle);
        }
        return needles.ToArray();
    }

    private static bool ContainsAll(string haystack, string[] needles)
    {
        foreach (var needle in needles)
            if (!haystack.Contains(needle, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Flattened text of a control's logical subtree: TextBlocks plus string-Content controls.</summary>
    private static string VisualText(Control root)
    {
        // Takes the root's text first, then each logical descendant in tree order, joined by
        // single spaces; blank texts are skipped.
        var builder = new StringBuilder();
        Append(root, builder);
        foreach (var descendant in root.GetLogicalDescendants())
            if (descendant is Control control) Append(control, builder);
        return builder.ToString();
    }

    private static void Append(Control control, StringBuilder builder)
    {
        // Only string Content is read here; non-string content is reached through the logical
        // descendants instead.
        var text = control switch
        {
            TextBlock block => block.Text,
            ContentControl { Content: string content } => content,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(text)) return;
        if (builder.Length > 0) builder.Append(' ');
        builder.Append(text);
    }

    /// <summary>Holds a Binding alive: a Binding only reports its value while something is observing it.</summary>
    private sealed class TextProbe : Control
    {
        public static readonly StyledProperty<object?> ValueProperty =
            AvaloniaProperty.Register<TextProbe, object?>(nameof(Value));

        /// <summary>
        /// The binding is set once; setting DataContext to another item makes it evaluate against
        /// that item, which is how ItemText reads each row.
        /// </summary>
        public TextProbe(BindingBase binding) => Bind(ValueProperty, binding);
        public object? Value => GetValue(ValueProperty);
    }

    /// <summary>Per-ComboBox state: the filter bar, the filtered list and the highlighted row.</summary>
    private sealed partial class Session
    {
        private readonly ComboBox combo;
        private readonly Popup popup;
        private readonly ScrollViewer scroll;
        /// <summary>The filter box, made the first time the drop-down opens.</summary>
        private TextBox? box;
        private readonly Border bar;
        private readonly TextBlock empty;
        /// <summary>
        /// Indices of matching items in ascending order, or every index when no filter is typed.
        /// </summary>
        private readonly List<int> visible = new();
        /// <summary>
        /// Containers this Session made invisible, compared by reference; Restore undoes exactly
        /// these.
        /// </summary>
        private readonly HashSet<Control> hidden = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// True from the Open of a searchable list until Close or Detach; every handler checks it
        /// first.
        /// </summary>
        private bool active;
        /// <summary>
        /// Set while the Session clears the box itself, so that change does not run a filter.
        /// </summary>
        private bool writingBox;
        /// <summary>
        /// True while Space is held; the key handler has already inserted the space, so the text
        /// input that follows is dropped.
        /// </summary>
        private bool spaceDown;
        private bool detached;
        /// <summary>
        /// An index into ItemsView, or -1 when no row is highlighted.
        /// </summary>
        private int highlight = -1;
        private string[] needles = Array.Empty<string>();
        /// <summary>Per item index; true where the item matched the typed needles.</summary>
        private bool[]? shown;
        /// <summary>items[index] for the folded texts in <see cref="texts"/>; taken together they are one snapshot of the list.</summary>
        private object?[]? snapshot;
        private string[]? texts;
        /// <summary>Which <see cref="opens"/> produced the current snapshot and texts.</summary>
        private int textsOpen = -1;
        /// <summary>
        /// Incremented on every Open; TextsFor compares it with textsOpen to tell whether cached
        /// texts came from this open.
        /// </summary>
        private int opens;

        private Session(ComboBox combo, Popup popup, ScrollViewer scroll, Border bar, TextBlock empty)
        {
            this.combo = combo;
            this.popup = popup;
            this.scroll = scroll;
            this.bar = bar;
            this.empty = empty;
        }

        internal static Session? TryCreate(ComboBox combo, INameScope nameScope)
        {
            // Two popup layouts are accepted: Popup > Border > ScrollViewer, and Popup >
            // ScrollViewer. Any other layout gives no Session.
            if (nameScope.Find<Popup>(PopupPart) is not { } popup) return null;
            var border = popup.Child as Border;
            var scroll = border?.Child as ScrollViewer ?? popup.Child as ScrollViewer;
            if (scroll is null) return null;

            var bar = new Border { IsVisible = false };
            bar.Classes.Add(BarClass);
            var empty = new TextBlock { IsVisible = false };
            empty.Classes.Add(EmptyClass);

            var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            Grid.SetRow(bar, 0);
            Grid.SetRow(empty, 1);
            Grid.SetRow(scroll, 2);
            // A control can have only one parent, so the scroll viewer is taken out before it is
            // added to the grid.
            if (border is not null && ReferenceEquals(border.Child, scroll)) border.Child = null;
            else popup.Child = null;
            content.Children.Add(bar);
            content.Children.Add(empty);
            content.Children.Add(scroll);
            // The grid takes the scroll viewer's former place, inside the border or directly in
            // the popup.
            if (border is not null && ReferenceEquals(popup.Child, border)) border.Child = content;
            else popup.Child = content;

            var session = new Session(combo, popup, scroll, bar, empty);
            // The handlers sit on the bar, so only key and text events routed through the bar and
            // its box are intercepted.
            bar.AddHandler(InputElement.KeyDownEvent, session.OnKeyDownTunnel, RoutingStrategies.Tunnel);
            // Bubbling sees the keys the box left unhandled; marking them handled keeps the ComboBox
            // from acting on them.
            bar.AddHandler(InputElement.KeyDownEvent, session.OnKeyDownBubble, RoutingStrategies.Bubble, handledEventsToo: true);
            // Handled events are included so that the release of Space is seen even when the box
            // handled it.
            bar.AddHandler(InputElement.KeyUpEvent, session.OnKeyUp, RoutingStrategies.Bubble, handledEventsToo: true);
            bar.AddHandler(InputElement.TextInputEvent, session.OnTextInputTunnel, RoutingStrategies.Tunnel);
            bar.AddHandler(InputElement.TextInputEvent, session.OnTextInputBubble, RoutingStrategies.Bubble, handledEventsToo: true);
            // Pointer moves anywhere in the grid, including over list rows, reach
            // OnHostPointerMoved.
            content.PointerMoved += session.OnHostPointerMoved;
            popup.Opened += session.OnPopupOpened;
            combo.ContainerPrepared += session.OnContainerPrepared;
            return session;
        }

        internal void Detach()
        {
            // Once detached, Open and Close do nothing, so events still reaching this stale
            // Session have no effect.
            detached = true;
            popup.Opened -= OnPopupOpened;
            combo.ContainerPrepared -= OnContainerPrepared;
            active = false;
            Restore();
        }

        internal bool TryGetHighlighted(out object? item)
        {
            item = null;
            if (!active || highlight < 0) return false;
            var source = combo.ItemsView;
            // The list may have shrunk since the highlight was set, so the index is checked
            // against the current count.
            if (highlight >= source.Count) return false;
            item = source[highlight];
            return true;
        }

        // --- Overlay lifecycle -------------------------------------------------

        internal void Open()
        {
            if (detached) return;
            opens++;
            var searchable = IsSearchable(combo);
            bar.IsVisible = searchable;
            empty.IsVisible = false;
            active = searchable;
            spaceDown = false;
            // Every open starts with no needles, so RefreshVisible lists every row.
            needles = Array.Empty<string>();
            shown = null;
            if (!searchable)
            {
                Restore();
                return;
            }
            EnsureBox();
            ApplyWords();
            // The box keeps its text between opens. It is cleared here under writingBox, so the
            // change does not start a filter.
            if (!string.IsNullOrEmpty(box!.Text))
            {
                writingBox = true;
                try { box.Text = string.Empty; }
                finally { writingBox = false; }
            }
            RefreshVisible(combo.ItemsView);
            // The selected value is the highlight when there is one; otherwise the first visible row.
            var selected = combo.SelectedIndex;
            // For example, SelectedIndex 3 of 10 items highlights row 3; with no selection the
            // first visible row, index 0, is highlighted.
            highlight = selected >= 0 && selected < combo.ItemCount ? selected
                : visible.Count > 0 ? visible[0] : -1;
            // Restore clears leftover hiding and highlight classes from earlier opens;
            // RefreshContainers then marks the highlighted row.
            Restore();
            RefreshContainers();
            // Focus is posted at Loaded priority so it is tried once the popup is laid out.
            // FocusBox checks the state again because it may have changed by then.
            Dispatcher.UIThread.Post(FocusBox, DispatcherPriority.Loaded);
        }

        internal void Close()
        {
            if (detached) return;
            active = false;
            spaceDown = false;
            Restore();
        }

        private void EnsureBox()
        {
            // The box is built once per Session and reused, so its PropertyChanged handler is
            // attached only once.
            if (box is not null) return;
            var glyph = new FluentIcons.Avalonia.SymbolIcon
            {
                Symbol = FluentIcons.Common.Symbol.Search,
                IsHitTestVisible = false,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            glyph.Classes.Add(GlyphClass);
            box = new TextBox { InnerLeftContent = glyph };
            box.Classes.Add(BoxClass);
            box.PropertyChanged += OnBoxPropertyChanged;
            bar.Child = box;
        }

        private void ApplyWords()
        {
            // These texts are read again on every open. When no localiser is found, the
            // placeholder, automation name and empty-list text all become null.
            var localiser = PopoverLayer.For(combo)?.Localiser;
            box!.PlaceholderText = localiser?.Text(Localisation.ComboBoxSearchStringKeys.Placeholder);
            AutomationProperties.SetName(box, localiser?.Text(Localisation.ComboBoxSearchStringKeys.Name));
            empty.Text = localiser?.Text(Localisation.PickerBoxStringKeys.NoResults);
        }

        private void FocusBox()
        {
            if (!active || detached || box is null || !combo.IsDropDownOpen || box.IsFocused) return;
            box.Focus();
        }

        private void OnPopupOpened(object? sender, EventArgs e) => FocusBox();

        private void OnBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only Text changes count, and only while active and not while the Session is writing
            // the box itself.
            if (e.Property != TextBox.TextProperty || writingBox || !active) return;
            needles = Needles(box?.Text ?? string.Empty);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var items = combo.ItemsView;
            RefreshVisible(items);
            // Empty filter: the selected value is the highlight; while typing, the first match.
            highlight = needles.Length == 0 && combo.SelectedIndex >= 0 && combo.SelectedIndex < items.Count
                ? combo.SelectedIndex
                : visible.Count > 0 ? visible[0] : -1;
            RefreshContainers();
            // The no-results line appears only when a non-empty list has no matches.
            empty.IsVisible = visible.Count == 0 && items.Count > 0;
            // Re-measure the list and start the viewport at the top again for every new search.
            combo.ItemsPanelRoot?.InvalidateMeasure();
            scroll.Offset = new Vector(0, 0);
            // Posted so that ScrollIntoView runs after the list is measured again.
            Dispatcher.UIThread.Post(ScrollCursorIntoView, DispatcherPriority.Loaded);
        }

        private void RefreshVisible(ItemsSourceView items)
        {
            var count = items.Count;
            visible.Clear();
            if (needles.Length == 0)
            {
                shown = null;
                for (var i = 0; i < count; i++) visible.Add(i);
                return;
            }
            // Rows whose folded text holds every needle are kept. Items past the end of the folded
            // array count as not matching.
            var folded = TextsFor(items);
            var shownSnapshot = new bool[count];
            for (var i = 0; i < count; i++)
            {
                if (i >= folded.Length || !ContainsAll(folded[i], needles)) continue;
                shownSnapshot[i] = true;
                visible.Add(i);
            }
            shown = shownSnapshot;
        }

        /// <summary>
        /// A row counts as shown when nothing says otherwise: a negative index for an unmapped
        /// container, no active filter, or an index past the filter results.
        /// </summary>
        private bool IsShown(int index) => index < 0 || shown is null || index >= shown.Length || shown[index];

        private void RefreshContainers()
        {
            // The realised containers are copied before any of them is changed.
            foreach (var container in combo.GetRealizedContainers().ToArray())
                ApplyTo(container, combo.IndexFromContainer(container));
        }

        /// <summary>Hides filtered rows through SetCurrentValue and marks the highlighted row.</summary>
        private void ApplyTo(Control container, int index)
        {
            var show = IsShown(index);
            if (!show)
            {
                // hidden.Add returns false for a row already hidden, so IsVisible is written only
                // when the state changes. SetCurrentValue changes the value without removing a
                // binding or style on IsVisible.
                if (hidden.Add(container)) container.SetCurrentValue(Visual.IsVisibleProperty, false);
            }
            else if (hidden.Remove(container))
            {
                container.SetCurrentValue(Visual.IsVisibleProperty, true);
            }

            // For example, with highlight 5, row 5 gets the class only while it is shown; a
            // filtered-out row 5 never gets it.
            var current = show && index >= 0 && index == highlight;
            // Classes are only touched when the state changes.
            var isToken = container.Classes.Contains(ActiveRowClass);
            if (current && !isToken) container.Classes.Add(ActiveRowClass);
            else if (!current && isToken) container.Classes.Remove(ActiveRowClass);
        }

        private void Restore()
        {
            // Shows again every container this Session hid, then removes the highlight class from
            // all realised rows.
            foreach (var container in hidden) container.SetCurrentValue(Visual.IsVisibleProperty, true);
            hidden.Clear();
            foreach (var container in combo.GetRealizedContainers().ToArray())
                container.Classes.Remove(ActiveRowClass);
        }

        private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
        {
            // Containers are prepared again as the list scrolls. While active, each one gets the
            // current filter state; otherwise a container that was recycled while hidden is made
            // visible.
            if (active) ApplyTo(e.Container, e.Index);
            else if (hidden.Remove(e.Container)) e.Container.SetCurrentValue(Visual.IsVisibleProperty, true);
        }

        // --- Input -------------------------------------------------------------

        private void OnHostPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!active || e.Source is not Visual source) return;
            // Looks for the ComboBoxItem holding the pointer, which may be the source itself.
            if (source.FindAncestorOfType<ComboBoxItem>(includeSelf: true) is not { } item) return;
            var index = combo.IndexFromContainer(item);
            // Hovering a visible row moves the highlight onto it.
            if (index >= 0 && index != highlight && IsShown(index)) MoveCursorTo(index);
        }

        private void MoveCursor(int delta)
        {
            // Moves by position in the visible list, not by item index, so filtered rows are
            // skipped.
            if (visible.Count == 0) return;
            var pos = visible.IndexOf(highlight);
            // Example: visible [2,5,9], highlight 5, delta 8 gives position 1, clamped to 2, so
            // row 9 is highlighted. If the highlight is not visible, Down goes to the first match
            // and Up to the last.
            var next = pos < 0
                ? (delta > 0 ? 0 : visible.Count - 1)
                : Math.Clamp(pos + delta, 0, visible.Count - 1);
            MoveCursorTo(visible[next]);
            ScrollCursorIntoView();
        }

        private void MoveCursorTo(int index)
        {
            highlight = index;
            RefreshContainers();
        }

        private void ScrollCursorIntoView()
        {
            // Scrolls only to a valid index while active.
            if (active && highlight >= 0 && highlight < combo.ItemCount) combo.ScrollIntoView(highlight);
        }

        private void ChooseCursorRow()
        {
            // Enter selects the highlighted row if it is still visible, otherwise the first match.
            // With no matches it does nothing and the drop-down stays open.
            var target = highlight >= 0 && visible.Contains(highlight)
                ? highlight
                : visible.Count > 0 ? visible[0] : -1;
            if (target < 0) return;
            // SetCurrentValue keeps any binding on SelectedIndex and IsDropDownOpen in place.
            combo.SetCurrentValue(SelectingItemsControl.SelectedIndexProperty, target);
            combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
        }

        /// <summary>Tunnel phase: navigation and commit keys are taken before the box sees them.</summary>
        private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
        {
            // Events already handled, or arriving while inactive, pass through untouched.
            if (!active || e.Handled) return;
            // Shortcuts with Ctrl, Alt or Meta are left alone.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)
                || e.KeyModifiers.HasFlag(KeyModifiers.Alt)
                || e.KeyModifiers.HasFlag(KeyModifiers.Meta)) return;
            switch (e.Key)
            {
                case Key.Down:
                    MoveCursor(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveCursor(-1);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    MoveCursor(PageStep);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    MoveCursor(-PageStep);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    ChooseCursorRow();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // The first Escape clears the search text, which filters again with no
                    // needles; the next Escape closes the drop-down.
                    if (!string.IsNullOrEmpty(box?.Text)) box.Text = string.Empty;
                    else combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                    e.Handled = true;
                    break;
                case Key.Tab:
                    // Tab closes the drop-down but is not handled, so focus moves on as usual.
                    if (combo.IsDropDownOpen) combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                    break;
                case Key.Space:
                    spaceDown = true;
                    // Puts a space at the caret, replacing any selected text, and handling the key
                    // stops it reaching the ComboBox.
                    box!.SelectedText = " ";
                    // The text input that follows is swallowed by OnTextInputTunnel while the marker is down.
                    e.Handled = true;
                    break;
                case Key.Home:
                case Key.End:
                case Key.Left:
                case Key.Right:
                default:
                    break; // the box keeps its own caret editing
            }
        }

        /// <summary>Bubble: editing and navigation keys the box leaves unhandled are marked handled
        /// before the ComboBox ever sees them.</summary>
        private void OnKeyDownBubble(object? sender, KeyEventArgs e)
        {
            if (!active) return;
            // Space is missing here because the tunnel handler already takes it.
            switch (e.Key)
            {
                case Key.Back:
                case Key.Enter:
                case Key.Escape:
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Insert:
                case Key.Delete:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Releasing Space ends the swallowing of its text input.</summary>
        private void OnKeyUp(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) spaceDown = false;
        }

        private void OnTextInputTunnel(object? sender, TextInputEventArgs e)
        {
            // Drops only a single space character, and only while Space is held.
            if (active && spaceDown && e.Text == " ") e.Handled = true;
        }

        private void OnTextInputBubble(object? sender, TextInputEventArgs e)
        {
            // Handled input counts too, so any text reaching the bar stops there, including input
            // the box already took.
            if (active) e.Handled = true;
        }

        /// <summary>Folded row texts, one per item. Reused only while the snapshot still holds the same items:
        /// past <see cref="CacheFrom"/> rows across opens, below it only within one overlay open.</summary>
        private string[] TextsFor(ItemsSourceView items)
        {
            var count = items.Count;
            // Example: 50 items with the same references as the snapshot are reused across opens.
            // 20 items are reused only within the same open, such as on a second keystroke.
            if (texts is not null && snapshot is not null && texts.Length == count && snapshot.Length == count
                && (count > CacheFrom || textsOpen == opens) && SameItems(items)) return texts;
            var items2 = new object?[count];
            var texts2 = new string[count];
            // One recycled binding carrier for all rows, with the DataContext reset after the pass so it
            // never keeps a row object rooted.
            TextProbe? probe = null;
            // Each item is stored in the snapshot alongside its folded text, so later SameItems
            // checks compare against exactly these objects.
            for (var i = 0; i < count; i++)
            {
                var item = items[i];
                items2[i] = item;
                texts2[i] = Fold(ItemText(item, ref probe));
            }
            if (probe is not null) probe.DataContext = null;
            snapshot = items2;
            texts = texts2;
            textsOpen = opens;
            return texts2;
        }

        private bool SameItems(ItemsSourceView items)
        {
            // Items are compared by reference, so an item swapped for an equal one still forces a
            // rebuild. Callers check lengths first, which keeps items[i] in range.
            for (var i = 0; i < snapshot!.Length; i++)
                if (!ReferenceEquals(snapshot[i], items[i])) return false;
            return true;
        }

        /// <summary>Item text, cheapest source first: the item itself when it is a string or a control,
        /// then TextSearch.TextBinding or DisplayMemberBinding read through one recycled probe control,
        /// then the item template built in place, then ToString.</summary>
        private string ItemText(object? item, ref TextProbe? probe)
        {
            if (item is null) return string.Empty;
            if (item is string direct) return direct;

            // For items that are controls themselves, TextSearch.Text is used first, then string
            // content, then the text of control content, then the ToString of other content, and
            // last the control's own text.
            if (item is Control container)
            {
                var set = TextSearch.GetText(container);
                if (!string.IsNullOrWhiteSpace(set)) return set;
                var content = container is ContentControl c ? c.Content : null;
                if (content is string s) return s;
                if (content is Control contentControl) return VisualText(contentControl);
                return content is not null ? content.ToString() ?? string.Empty : VisualText(container);
            }

            // A TextSearch.TextBinding on the combo takes precedence over DisplayMemberBinding.
            if ((TextSearch.GetTextBinding(combo) ?? combo.DisplayMemberBinding) is { } binding)
            {
                // One probe is made per TextsFor pass and reused for every row.
                probe ??= new TextProbe(binding);
                probe.DataContext = item;
                var value = probe.Value?.ToString();
                // A blank result from the binding falls through to the template.
                if (!string.IsNullOrWhiteSpace(value)) return value!;
            }

            // The template is built only to read its text; the built control is not added to any
            // tree.
            if (combo.FindDataTemplate(item, combo.ItemTemplate) is { } template
                && template.Build(item) is { } built)
            {
                built.DataContext = item;
                var text = VisualText(built);
                built.DataContext = null; // release the item again
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }

            // The last fallback is ToString; a null from it becomes an empty string.
            return item.ToString() ?? string.Empty;
        }

    }
}
