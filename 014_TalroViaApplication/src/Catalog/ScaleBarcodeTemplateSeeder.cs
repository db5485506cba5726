using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>Puts the scale label types in front of a new shop's counter.</summary>
public sealed class ScaleBarcodeTemplateSeeder
{
    private readonly IBarcodeTemplateStore templates;

    public ScaleBarcodeTemplateSeeder(IBarcodeTemplateStore templates)
    {
        ArgumentNullException.ThrowIfNull(templates);
        this.templates = templates;
    }

    /// <summary>Files each scale type the catalogue does not already weigh with, and reports how many it added: zero when every one of them is already there, whatever its name.</summary>
    public int Seed(int minorUnits)
    {
        // Existing templates are matched by prefix only, so one with the same prefix under any
        // name counts as present.
        var prefixes = new HashSet<string>(this.templates.Active().Select(static template => template.Prefix));
        var added = 0;

        foreach (var template in ScaleBarcodeTemplates.For(minorUnits))
        {
            // Makes seeding repeatable: a second call adds nothing.
            if (prefixes.Contains(template.Prefix))
            {
                continue;
            }

            this.templates.Add(template);
            added++;
        }

        return added;
    }
}
