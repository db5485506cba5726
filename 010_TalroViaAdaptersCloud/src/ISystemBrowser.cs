namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The one place a browser is opened: the program hands the operating system an address through here.
/// </summary>
public interface ISystemBrowser
{
    /// <summary>Opens <paramref name="authorisationUri" /> in the operating system's own browser.</summary>
    /// <param name="authorisationUri">The address to open — an absolute, interactive one, built here, never owner input.</param>
    /// <returns>
    /// <see langword="true" /> when the browser was handed the address, <see langword="false" /> when no browser
    /// could be reached. <b>Contract:</b> never throws.
    /// </returns>
    bool TryOpen( Uri authorisationUri );
}
