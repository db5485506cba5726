/*
 * Cell tones run from Plain at 0, the default, to Soon at 6.
 */
namespace TalroVia.Presentation.Suppliers;

public enum SupplierCellTone
{
    Plain = 0,

    Strong,

    Link,

    Owed,

    Late,

    Muted,

    Soon
}
