/*
 * Four customer display layouts under the second-screen feature; List is the default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public enum CustomerDisplayLayout
{
    List = 0,
    Spotlight = 1,
    Tiles = 2,
    Split = 3,
}
