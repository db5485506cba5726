namespace TalroVia.Presentation.Views;

/// <summary>A tint bar's weight, and nothing more — what it says is said in words beside it.</summary>
/// <remarks>
/// Info is carried by the control's own surround and needs no tone of its own, which is why there is no <c>Info</c>
/// here and why a <c>Tone="Info"</c> spelling falls back to the default resource rather than matching nothing.
/// </remarks>
public enum NoticeTone { Brand, Caution, Danger }
