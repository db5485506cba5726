namespace TalroVia.Presentation.Views;

/// <summary>
/// Which way a period has moved, as the row's figures are written: remembering depends on the figure being written once
/// for everyone, so the comparison is spoken and never the amount itself.
/// </summary>
public enum ChartFooterTone { Up, Down, Flat }
