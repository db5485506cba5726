using FluentIcons.Common;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>An explanatory row that belongs to a choice, and does not choose anything itself.</summary>
public sealed record WelcomeChoice(Symbol Glyph, string Title, string Line);
