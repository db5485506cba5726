namespace TalroVia.Presentation.Views;

/// <summary>
/// What a feeder's series is, as carried over the contract. The contract's family set holds two disjoint families:
/// flow chart series are exactly Period and Comparison; Returns is the part-makeup family used by composition
/// donuts. A flow chart given Returns, or a composition donut given Period/Comparison, is unrepresentable, and any
/// new member added without chart support is refused at every point that reads it rather than drawn wrongly.
/// </summary>
public enum ChartSeriesKind { Period, Comparison, Returns }
