namespace TalroVia.Presentation.Help;

/// <summary>Where Help → About reads its facts: the quick ones at once, the measured ones when asked.</summary>
public interface IAboutFactsSource
{
    /// <summary>The facts that cost nothing to read: version, build, data location, device and licence.</summary>
    AboutFacts Immediate();

    /// <summary>The facts that take a measurement, such as the data store's size.</summary>
    Task<AboutMeasurements> MeasureAsync(CancellationToken cancellationToken);
}
