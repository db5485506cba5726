/*
 * History groups run from Sales at 0, the default, to Other at 6, tagged with the EncryptedBackup
 * edition feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.EncryptedBackup)]
public enum HistoryKindGroup
{
    Sales = 0,

    Returns,

    Purchases,

    Expenses,

    Money,

    Stock,

    Other
}
