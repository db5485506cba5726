/*
 * Holds three static readonly keys under setup.invoice.basic for a row label and a design caption
 * and line.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

public static class SetupInvoiceBasicStringKeys
{
    public static readonly ResourceKey RowLabel = ResourceKey.For("setup.invoice.basic.row_label");
    public static readonly ResourceKey DesignCaption = ResourceKey.For("setup.invoice.basic.design_caption");
    public static readonly ResourceKey DesignLine = ResourceKey.For("setup.invoice.basic.design_line");
}
