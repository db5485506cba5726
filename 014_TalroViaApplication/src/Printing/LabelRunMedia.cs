namespace TalroVia.Application.Printing;

/// <summary>
/// Calibration facts about a shop's label roll.
/// </summary>
/// <param name="GapMicrometres">The gap, in micrometres, the roll is calibrated for.</param>
/// <param name="Mark">The mark height, in micrometres, the roll is calibrated for.</param>
public sealed record LabelRunMedia(int GapMicrometres, int Mark);
