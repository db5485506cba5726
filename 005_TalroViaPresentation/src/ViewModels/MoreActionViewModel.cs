namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

/// <summary>
/// A sales action carrying one of the platform's <see cref="FluentIcons.Common.Symbol"/>s, with its
/// <see cref="Chord"/>.
/// <para>
/// <b>Resolved, not captured.</b> Its label, its group and its accessible name are resolved through
/// <see cref="LocalisedViewModel"/> — so switching the running language reaches an item already
/// shown: <see cref="Resolve"/> re-reads, and <see cref="LocalisedViewModel.Refresh"/> tells the views.
/// </para>
/// </summary>
public sealed class MoreActionViewModel : LocalisedViewModel
{
  /// <summary>Captures the live localiser, the command, and its constants.</summary>
  public MoreActionViewModel(ILocaliser localiser, ShortcutBinding binding, FluentIcons.Common.Symbol icon)
  {
    ArgumentNullException.ThrowIfNull(localiser);
    Localiser = localiser;
    // Command, group, chord and icon are fixed for the item's life; only the texts derived from
    // them are resolved again.
    Command = binding.Command;
    Group = binding.Group;
    Chord = binding.Chord;
    Icon = icon;
    Label = string.Empty;
    GroupLabel = string.Empty;
    Keystroke = string.Empty;
    AccessibleName = string.Empty;
    Resolve();
  }

  /// <summary>The live resolver.</summary>
  public ILocaliser Localiser { get; }

  /// <summary>The command.</summary>
  public SalesCommand Command { get; }

  /// <summary>The command's group.</summary>
  public SalesCommandGroup Group { get; }

  /// <summary>The chord.</summary>
  public ShortcutChord Chord { get; }

  /// <summary>The icon.</summary>
  public FluentIcons.Common.Symbol Icon { get; }

  /// <summary>The label.</summary>
  public string Label { get; private set; }

  /// <summary>The group label.</summary>
  public string GroupLabel { get; private set; }

  /// <summary>The keystroke.</summary>
  public string Keystroke { get; private set; }

  /// <summary>Whether the action has a keystroke.</summary>
  public bool HasKeystroke => Keystroke.Length > 0;

  /// <summary>The name an assistive technology announces: the action, then its keystroke when it has one.</summary>
  public string AccessibleName { get; private set; }

  /// <summary>Whether this action answers to a filter: case-blind, anywhere in the label or in the
  /// group's heading.</summary>
  public bool Matches(string term) =>
    term.Length == 0
    || Label.Contains(term, StringComparison.CurrentCultureIgnoreCase)
    || GroupLabel.Contains(term, StringComparison.CurrentCultureIgnoreCase);

  /// <summary>Re-reads every resolved string against the live dictionary.</summary>
  protected override void Resolve()
  {
    Label = Localiser.Text(SalesText.KeyFor(Command));
    GroupLabel = Localiser.Text(SalesText.KeyFor(Group));
    // Keystroke comes through the localiser too, so key names follow the running language and may
    // be empty for an action with no chord.
    Keystroke = SalesText.Chord(Localiser, Chord);
    // With keystroke "Ctrl+P" and label "Print", the announced name is "Print (Ctrl+P)"; with no
    // keystroke it is the label alone.
    AccessibleName = Keystroke.Length > 0 ? Label + " (" + Keystroke + ")" : Label;
  }
}
