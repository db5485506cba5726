using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The surface a <see cref="ModalHost"/> presents. It supplies the header (title, subtitle and an
/// optional accessory), a body, an optional footer and a close affordance.
/// </summary>
public class ModalSurface : HeaderedContentControl
{
	/// <summary>
	/// Gets or sets whether the surface is open.
	/// </summary>
	public static readonly StyledProperty<bool> IsOpenProperty =
		AvaloniaProperty.Register<ModalSurface, bool>(nameof(IsOpen));

	/// <summary>
	/// The width, in DIPs, the surface commits to.
	/// </summary>
	public static readonly StyledProperty<double> SurfaceWidthProperty =
		AvaloniaProperty.Register<ModalSurface, double>(nameof(SurfaceWidth), 440d);

	/// <summary>
	/// The surface's depth in the host's stack, counted from zero at the bottom.
	/// </summary>
	public static readonly StyledProperty<int> RankProperty =
		AvaloniaProperty.Register<ModalSurface, int>(nameof(Rank));

	/// <inheritdoc cref="ModalScrim"/>
	public static readonly StyledProperty<ModalScrim> ScrimProperty =
		AvaloniaProperty.Register<ModalSurface, ModalScrim>(nameof(Scrim), ModalScrim.Translucent);

	/// <summary>
	/// The accessible name of the surface.
	/// </summary>
	public static readonly StyledProperty<string?> AccessibleNameProperty =
		AvaloniaProperty.Register<ModalSurface, string?>(nameof(AccessibleName));

	/// <summary>
	/// Whether the ✕ affordance is shown.
	/// </summary>
	public static readonly StyledProperty<bool> ShowCloseProperty =
		AvaloniaProperty.Register<ModalSurface, bool>(nameof(ShowClose), true);

	/// <summary>
	/// The ✕ button's accessible name and tooltip, shared with <see cref="ModalHost.CloseLabelProperty"/>.
	/// </summary>
	public static readonly StyledProperty<string?> CloseLabelProperty =
		ModalHost.CloseLabelProperty.AddOwner<ModalSurface>();

	/// <summary>
	/// Whether this surface is the host's topmost entry.
	/// </summary>
	public static readonly DirectProperty<ModalSurface, bool> IsTopmostProperty =
		AvaloniaProperty.RegisterDirect<ModalSurface, bool>(nameof(IsTopmost), s => s.IsTopmost);

	/// <summary>
	/// Shortcuts exposes this same instance, so callers edit the list in place but cannot replace
	/// it.
	/// </summary>
	private readonly AvaloniaList<ModalShortcut> _shortcuts = new();
	private readonly ModalPresence presence;
	public static readonly StyledProperty<string?> TitleProperty =
		AvaloniaProperty.Register<ModalSurface, string?>(nameof(Title));
	/// <summary>
	/// Backing field for IsTopmost, which has no setter on this control.
	/// </summary>
	private bool _isTopmost;
	public static readonly StyledProperty<string?> SubtitleProperty =
		AvaloniaProperty.Register<ModalSurface, string?>(nameof(Subtitle));
	/// <summary>
	/// Defaults to 24 horizontal and 22 vertical.
	/// </summary>
	public static readonly StyledProperty<Thickness> BodyPaddingProperty =
		AvaloniaProperty.Register<ModalSurface, Thickness>(
			nameof(BodyPadding), new Thickness(24, 22));

	public static readonly StyledProperty<object?> HeaderAccessoryProperty =
		AvaloniaProperty.Register<ModalSurface, object?>(nameof(HeaderAccessory));
	public static readonly StyledProperty<object?> FooterHintProperty =
		AvaloniaProperty.Register<ModalSurface, object?>(nameof(FooterHint));
	public static readonly StyledProperty<object?> FooterProperty =
		AvaloniaProperty.Register<ModalSurface, object?>(nameof(Footer));
	public static readonly StyledProperty<object?> FooterLeadingProperty =
		AvaloniaProperty.Register<ModalSurface, object?>(nameof(FooterLeading));
	/// <summary>
	/// Only written through the IsPresented setter, which runs from the presence callback.
	/// </summary>
	private bool _isPresented;
	/// <summary>
	/// Whether <see cref="Title"/> is set, exposed as a property so markup can react to a
	/// chromeless surface.
	/// </summary>
	public static readonly DirectProperty<ModalSurface, bool> HasChromeProperty =
		AvaloniaProperty.RegisterDirect<ModalSurface, bool>(nameof(HasChrome), s => s.HasChrome);
	/// <summary>
	/// Recomputed and raised from OnPropertyChanged whenever any of the three footer slots changes.
	/// </summary>
	public static readonly DirectProperty<ModalSurface, bool> HasFooterProperty =
		AvaloniaProperty.RegisterDirect<ModalSurface, bool>(nameof(HasFooter), s => s.HasFooter);
	/// <summary>
	/// Raised through the private IsPresented setter.
	/// </summary>
	public static readonly DirectProperty<ModalSurface, bool> IsPresentedProperty =
		AvaloniaProperty.RegisterDirect<ModalSurface, bool>(nameof(IsPresented), s => s.IsPresented);

	/// <summary>
	/// Styles target ModalSurface even for derived views, so subclasses keep this control's
	/// template.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(ModalSurface);

	/// <summary>
	/// The header's title. Empty means no header chrome.
	/// </summary>
	public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

	/// <summary>Header meta text — a relative time, a count, a status, a document number.</summary>
	public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

	/// <summary>
	/// The body's padding, 24/22 by default.
	/// </summary>
	public Thickness BodyPadding { get => GetValue(BodyPaddingProperty); set => SetValue(BodyPaddingProperty, value); }

	/// <summary>
	/// Extra header content that sits beside the title.
	/// </summary>
	public object? HeaderAccessory { get => GetValue(HeaderAccessoryProperty); set => SetValue(HeaderAccessoryProperty, value); }

	/// <summary>
	/// Footer hint content. Setting it alone makes HasFooter true.
	/// </summary>
	public object? FooterHint { get => GetValue(FooterHintProperty); set => SetValue(FooterHintProperty, value); }

	/// <summary>
	/// Main footer content. Setting it alone makes HasFooter true.
	/// </summary>
	public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

	/// <summary>
	/// An optional custom layout for the footer region.
	/// </summary>
	public object? FooterLeading { get => GetValue(FooterLeadingProperty); set => SetValue(FooterLeadingProperty, value); }

	/// <summary>
	/// A Title of null or "" both mean no chrome, so markup can rely on this value alone.
	/// </summary>
	public bool HasChrome => Title is { Length: > 0 };

	/// <summary>
	/// Any one of the three footer slots is enough to show the footer region.
	/// </summary>
	public bool HasFooter => Footer is not null || FooterHint is not null || FooterLeading is not null;

	/// <summary>
	/// Presents (<c>true</c>) or dismisses (<c>false</c>) the surface.
	/// </summary>
	public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

	/// <inheritdoc cref="SurfaceWidthProperty"/>
	public double SurfaceWidth { get => GetValue(SurfaceWidthProperty); set => SetValue(SurfaceWidthProperty, value); }

	/// <inheritdoc cref="RankProperty"/>
	public int Rank { get => GetValue(RankProperty); set => SetValue(RankProperty, value); }

	/// <inheritdoc cref="ScrimProperty"/>
	public ModalScrim Scrim { get => GetValue(ScrimProperty); set => SetValue(ScrimProperty, value); }

	/// <inheritdoc cref="AccessibleNameProperty"/>
	public string? AccessibleName { get => GetValue(AccessibleNameProperty); set => SetValue(AccessibleNameProperty, value); }

	/// <inheritdoc cref="ShowCloseProperty"/>
	public bool ShowClose { get => GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }

	/// <inheritdoc cref="CloseLabelProperty"/>
	public string? CloseLabel { get => GetValue(CloseLabelProperty); set => SetValue(CloseLabelProperty, value); }

	/// <summary>
	/// The shortcuts a derived view declares for its own overlay-local keys and buttons.
	/// </summary>
	public AvaloniaList<ModalShortcut> Shortcuts => _shortcuts;

	/// <inheritdoc cref="IsTopmostProperty"/>
	public bool IsTopmost
	{
		get => _isTopmost;
		// Only the hosting ModalHost decides which surface is on top.
		internal set => SetAndRaise(IsTopmostProperty, ref _isTopmost, value);
	}

	/// <summary>
	/// Whether this surface's content is in the tree and interactive — either open, or held
	/// through its exit transition. Distinct from <see cref="IsOpen"/>, which is the dismissal
	/// intent: a dismissing surface has already flipped <see cref="IsOpen"/> false while still
	/// <see cref="IsPresented"/>.
	/// </summary>
	public bool IsPresented
	{
		get => _isPresented;
		// SetAndRaise notifies bindings only when the value actually changes.
		private set => SetAndRaise(IsPresentedProperty, ref _isPresented, value);
	}
	/// <summary>
	/// When null, each shortcut is matched with no register map.
	/// </summary>
	public static readonly StyledProperty<ShortcutMap?> KeyboardProperty =
		AvaloniaProperty.Register<ModalSurface, ShortcutMap?>(nameof(Keyboard));

	/// <summary>
	/// The register's <see cref="ShortcutMap"/> used to match this surface's <see cref="Shortcuts"/>.
	/// </summary>
	public ShortcutMap? Keyboard { get => GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }

	/// <summary>
	/// presence must exist before any IsOpen change reaches OnPropertyChanged.
	/// </summary>
	public ModalSurface()
	{
		// IsPresented is updated only through this callback. The other callback toggles the :shown
		// pseudo-class, which styles can select on.
		presence = new ModalPresence(
			presented => IsPresented = presented,
			shown => Avalonia.Controls.PseudoClassesExtensions.Set(PseudoClasses, ":shown", shown));
		Template = new Avalonia.Controls.Templates.FuncControlTemplate<ModalSurface>(Build);
	}

	/// <summary>
	/// The scrim over the page and, centred on it, the card: the header (title, subtitle, accessory and ✕), the body and
	/// the footer (its leading slot, hint and main content). Only a presented surface is drawn.
	/// </summary>
	private static Control Build(ModalSurface owner, INameScope scope)
	{
		static T Bound<T>(T control, AvaloniaProperty target, AvaloniaProperty source) where T : Control
		{
			control.Bind(target, new Avalonia.Data.TemplateBinding(source));
			return control;
		}

		var close = new Button { Content = "✕", Focusable = false, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
		close.Classes.Add("icon");
		close.Classes.Add("compact");
		close.Click += owner.OnCloseClicked;
		Bound(close, IsVisibleProperty, ShowCloseProperty);
		Bound(close, ToolTip.TipProperty, CloseLabelProperty);
		Bound(close, Avalonia.Automation.AutomationProperties.NameProperty, CloseLabelProperty);

		var title = Bound(new TextBlock { FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, TextBlock.TextProperty, TitleProperty);
		var subtitle = Bound(new TextBlock(), TextBlock.TextProperty, SubtitleProperty);
		subtitle.Classes.Add("muted");
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12, Margin = new Thickness(24, 16, 24, 0) };
		header.Children.Add(new StackPanel { Spacing = 2, Children = { title, subtitle } });
		var accessory = Bound(new ContentPresenter(), ContentPresenter.ContentProperty, HeaderAccessoryProperty);
		Grid.SetColumn(accessory, 1);
		Grid.SetColumn(close, 2);
		header.Children.Add(accessory);
		header.Children.Add(close);
		Bound(header, IsVisibleProperty, HasChromeProperty);

		var body = Bound(new ContentPresenter { Name = "PART_ContentPresenter" }, ContentPresenter.ContentProperty, ContentProperty);
		Bound(body, ContentPresenter.PaddingProperty, BodyPaddingProperty);

		var leading = Bound(new ContentPresenter(), ContentPresenter.ContentProperty, FooterLeadingProperty);
		var hint = Bound(new ContentPresenter { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, ContentPresenter.ContentProperty, FooterHintProperty);
		var main = Bound(new ContentPresenter(), ContentPresenter.ContentProperty, FooterProperty);
		Grid.SetColumn(hint, 1);
		Grid.SetColumn(main, 2);
		var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12, Margin = new Thickness(24, 0, 24, 16), Children = { leading, hint, main } };
		Bound(footer, IsVisibleProperty, HasFooterProperty);

		var card = new Border
		{
			BorderThickness = new Thickness(1),
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			Child = new DockPanel { Children = { header, footer, body } },
		};
		DockPanel.SetDock(header, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		Bound(card, WidthProperty, SurfaceWidthProperty);
		card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceCardBrush"));
		card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderStrongBrush"));
		card.Bind(Border.CornerRadiusProperty, card.GetResourceObservable("BrarivanRadiusPanel"));
		Bound(card, Avalonia.Automation.AutomationProperties.NameProperty, AccessibleNameProperty);

		// The scrim takes the pointer so nothing behind an open surface can be clicked.
		var scrim = new Panel { Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x66, 0, 0, 0)), Children = { card } };
		Bound(scrim, IsVisibleProperty, IsPresentedProperty);
		return scrim;
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		// Base handling runs first so styled values have been applied before the derived flags are
		// recomputed.
		base.OnPropertyChanged(change);
		if (change.Property == IsOpenProperty)
		{
			// A change to IsOpen is the only trigger, so changing Scrim while the surface is open
			// is not passed to presence until IsOpen changes again. The second argument is false
			// only for an opaque scrim.
			presence.Update(IsOpen, Scrim != ModalScrim.Opaque);
		}
		// Both directions only matter at the boundary — flipping between "A" and "B" is not a
		// change in whether chrome is shown.
		if (change.Property == TitleProperty)
		{
			// OldValue is what Title held before this change. HasChrome is only raised when that
			// old value and the new one land on opposite sides of empty.
			var was = change.OldValue as string is { Length: > 0 };
			if (was != HasChrome) RaisePropertyChanged(HasChromeProperty, was, HasChrome);
		}
		else if (change.Property == FooterProperty || change.Property == FooterHintProperty || change.Property == FooterLeadingProperty)
		{
			// Reconstructs the pre-change HasFooter: the changed slot uses its old value, while
			// the other two slots still hold their current values. For example, clearing Footer
			// while FooterHint is set gives true both before and after, so nothing is raised.
			var was = change.OldValue is not null
				|| (change.Property != FooterProperty && Footer is not null)
				|| (change.Property != FooterHintProperty && FooterHint is not null)
				|| (change.Property != FooterLeadingProperty && FooterLeading is not null);
			if (was != HasFooter) RaisePropertyChanged(HasFooterProperty, was, HasFooter);
		}
	}

	private void OnCloseClicked(object? sender, RoutedEventArgs e)
	{
		// Closing is a request that bubbles from this surface, not a direct change to IsOpen.
		// Whatever handles DismissRequestedEvent decides whether to close.
		RaiseEvent(new RoutedEventArgs(ModalHost.DismissRequestedEvent, this));
		// Marked handled so the click does not bubble any further.
		e.Handled = true;
	}

	/// <summary>
	/// Looks up <paramref name="key"/> in this surface's own <see cref="Shortcuts"/>, executing the
	/// first match's command if it can run or raising <see cref="ModalHost.ActionRequestedEvent"/>
	/// with its action if not.
	/// </summary>
	internal bool TryHandle(Key key, KeyModifiers modifiers)
	{
		foreach (var shortcut in _shortcuts)
		{
			// The first matching shortcut wins, so a key cannot fall through to later entries.
			// This makes the order of Shortcuts significant.
			if (!shortcut.Matches(key, modifiers, Keyboard)) continue;
			var command = shortcut.Command;
			if (command is not null && command.CanExecute(shortcut.CommandParameter))
			{
				command.Execute(shortcut.CommandParameter);
				return true;
			}
			// This is reached when the command is missing or cannot execute. An empty or null
			// Action raises nothing.
			var action = shortcut.Action;
			if (action is { Length: > 0 })
				RaiseEvent(new ModalActionEventArgs(ModalHost.ActionRequestedEvent, action));
			// A match counts as handled even when nothing ran, which stops the key from going any
			// further.
			return true;
		}
		// Only keys that match none of this surface's shortcuts are reported unhandled.
		return false;
	}
}
