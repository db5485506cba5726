/*
 * Renders a statement document to PDF bytes, or shares it asynchronously to a phone number with a
 * message.
 */
namespace TalroVia.Presentation.ViewModels;

using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Customers;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
public interface IStatementOutput
{
    byte[] Pdf(StatementDocument document);

    Task<StatementShareResult> ShareAsync(StatementDocument document, string phone, string message, CancellationToken cancellationToken);
}
