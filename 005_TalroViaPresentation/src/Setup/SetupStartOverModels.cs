/*
 * Three immutable records carry text for start-over views, and each one's Has flag is true only
 * when its optional text is non-empty.
 */
namespace TalroVia.Presentation.Setup;

public sealed record StartOverFact(string Label, string Value, string Caption)
{
  public bool HasCaption => Caption.Length > 0;
}

public sealed record StartOverLine(string Title, string Detail)
{
  public bool HasDetail => Detail.Length > 0;
}

public sealed record StartOverStep(string Title, string Detail, bool Done)
{
  public bool HasDetail => Detail.Length > 0;
}
