/*
 * Gives the report folder path and reveals a given path asynchronously.
 */
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public interface IReportFiles
{
    string Folder();

    Task RevealAsync(string path);
}
