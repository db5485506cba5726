using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The embedded-data barcode templates, such as a scale's weight and price labels.</summary>
public interface IBarcodeTemplateStore
{
    /// <summary>The templates in force.</summary>
    IReadOnlyList<BarcodeTemplate> Active();

    /// <summary>Adds a template.</summary>
    void Add(BarcodeTemplate template);
}
