/*
 * Maps a loop phase between 0 and 1 to dash offsets for the two spines by linear interpolation
 * over fixed cue tables. The renderer takes elapsed seconds modulo LoopSeconds, divides by it, and
 * passes that phase to LowerOffset and UpperOffset. Each cue array must ascend and pair index for
 * index with its offsets array.
 */
namespace TalroVia.Presentation.Brand;

/// <summary>
/// The mark's moving dots as a closed-loop timeline. Every dash offset is a
/// function of the loop phase alone and is interpolated linearly between fixed
/// cues.
/// </summary>
public static class BrandLoaderTimeline
{
    public const double LoopSeconds = 1.5;
    public const double LowerDash = 5.0939;
    public const double LowerGap = 6.0939;
    public const double UpperDash = 5.1572;
    public const double UpperGap = 6.1572;

    private static readonly double[] LowerCues = { 0, .085, .17, .255, .34, .62, .69, .76, .83, .9, 1 };
    /// <summary>
    /// Offsets start at the dash length, hold at zero between cues .34 and .62, and end at its
    /// negative.
    /// </summary>
    private static readonly double[] LowerOffsets = { 5.0939, 4.5081, 2.5469, .5858, 0, 0, -.5858, -2.5469, -4.5081, -5.0939, -5.0939 };
    private static readonly double[] UpperCues = { 0, .18, .265, .35, .435, .52, .72, .785, .85, .915, .98, 1 };
    private static readonly double[] UpperOffsets = { 5.1572, 5.1572, 4.5642, 2.5786, .5931, 0, 0, -.5931, -2.5786, -4.5642, -5.1572, -5.1572 };

    public static double LowerOffset(double phase) => Sample(LowerCues, LowerOffsets, phase);

    public static double UpperOffset(double phase) => Sample(UpperCues, UpperOffsets, phase);

    private static double Sample(double[] cues, double[] values, double phase)
    {
        for (var index = 1; index < cues.Length; index++)
        {
            // For example, phase .2 falls between .17 and .255, so blend is .03/.085 ≈ .353,
            // giving about 2.5469 − 1.9611 × .353 ≈ 1.855.
            if (phase <= cues[index])
            {
                var span = cues[index] - cues[index - 1];
                // Two equal cues would give a zero span, so the later value is taken instead of
                // dividing by zero.
                var blend = span <= 0 ? 1 : (phase - cues[index - 1]) / span;
                return values[index - 1] + ((values[index] - values[index - 1]) * blend);
            }
        }

        // A phase beyond the last cue keeps the final offset.
        return values[^1];
    }
}
