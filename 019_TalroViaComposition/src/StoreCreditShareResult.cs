/*
 * Store credit share outcomes, tagged StoreCredit; values start at one.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

[EditionFeature(Feature.StoreCredit)]
public enum StoreCreditShareResult
{
    Opened = 1,
    BadNumber = 2,
    NotOpened = 3,
}
