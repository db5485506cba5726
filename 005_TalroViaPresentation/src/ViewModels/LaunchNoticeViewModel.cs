namespace TalroVia.Presentation.ViewModels;

using Avalonia.Media;
using TalroVia.Presentation.Localisation;

/// <summary>
/// One entry in the notice: a message and nothing else. <paramref name="Key"/> resolves a message;
/// <paramref name="Arguments"/> fills its placeholders; <paramref name="Count"/> selects a
/// pluralised form instead.
/// </summary>
public sealed record LaunchNoticeLine(
  ResourceKey Key,
  IReadOnlyDictionary<string, string>? Arguments = null,
  int? Count = null);

/// <summary>
/// What a launch notice holds, and how it is rendered. It has no <c>DataContext</c> of its own.
/// <para>
/// <see cref="Diagnostic"/> is kept apart from the lines: the lines are for the operator, and the
/// diagnostic is for support. When it is empty, <see cref="HasDiagnostic"/> is false.
/// </para>
/// </summary>
public sealed class LaunchNoticeViewModel : LocalisedViewModel
{
  private readonly IReadOnlyList<LaunchNoticeLine> lines;
  private readonly ResourceKey titleKey;
  private readonly ResourceKey acknowledgeKey;

  /// <summary>Builds a notice with the given kind, title, lines, acknowledgement and diagnostic.</summary>
  public LaunchNoticeViewModel(
    ILocaliser localiser,
    LaunchNoticeKind kind,
    ResourceKey titleKey,
    IReadOnlyList<LaunchNoticeLine> lines,
    ResourceKey acknowledgeKey,
    string diagnostic = "")
  {
    // Null arguments are refused up front, so Resolve and HasDiagnostic can read the list and the
    // diagnostic without null checks; a diagnostic for no support text must be the empty string.
    ArgumentNullException.ThrowIfNull(localiser);
    ArgumentNullException.ThrowIfNull(lines);
    ArgumentNullException.ThrowIfNull(diagnostic);

    Localiser = localiser;
    Kind = kind;
    this.titleKey = titleKey;
    this.lines = lines;
    this.acknowledgeKey = acknowledgeKey;
    Diagnostic = diagnostic;

    // The string properties are given empty values before Resolve runs, so no text property is
    // null between construction and the first resolution.
    Title = string.Empty;
    Acknowledge = string.Empty;
    Body = Array.Empty<string>();
    Resolve();
  }

  /// <summary>Carries argument substitution and pluralisation.</summary>
  public ILocaliser Localiser { get; }

  /// <summary>What kind of notice this is.</summary>
  public LaunchNoticeKind Kind { get; }

  /// <summary>The notice title.</summary>
  public string Title { get; private set; }

  /// <summary>The rendered lines, in order.</summary>
  public IReadOnlyList<string> Body { get; private set; }

  /// <summary>The acknowledgement text.</summary>
  public string Acknowledge { get; private set; }

  /// <summary>The diagnostic for support, or an empty string.</summary>
  public string Diagnostic { get; }

  /// <summary>Whether there is a diagnostic.</summary>
  public bool HasDiagnostic => Diagnostic.Length > 0;

  /// <summary>RTL rendering for the running language.</summary>
  public FlowDirection FlowDirection =>
    Localiser.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

  /// <summary>Re-renders the title, acknowledgement and lines.</summary>
  protected override void Resolve()
  {
    // Only the keys are kept, never the resolved text, so a call through Refresh renders the
    // notice again in the newly chosen language.
    Title = Localiser.Text(titleKey);
    Acknowledge = Localiser.Text(acknowledgeKey);

    var rendered = new List<string>(lines.Count);
    foreach (var line in lines)
    {
      // A Count wins over plain text: with a Count the plural form is chosen and the arguments go
      // along, even when they are null. Without one, arguments decide between the plain and the
      // substituting overload.
      rendered.Add(line.Count is { } count
        ? Localiser.Plural(line.Key, count, line.Arguments)
        : line.Arguments is null
          ? Localiser.Text(line.Key)
          : Localiser.Text(line.Key, line.Arguments));
    }

    // A fresh list replaces Body rather than being filled in place, so a view still holding the
    // old list never sees it half rebuilt.
    Body = rendered;
  }
}
