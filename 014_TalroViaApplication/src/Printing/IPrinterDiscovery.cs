namespace TalroVia.Application.Printing;

/// <summary>Detects the printers connected to this device. Read-only and local: there is no network endpoint in this file.</summary>
public interface IPrinterDiscovery
{
    /// <summary>The printers connected now. Where the method cannot be read at all, the survey says so rather than returning nothing.</summary>
    PrinterSurvey Discover();
}
