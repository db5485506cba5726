using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>What a payment sheet reports back through to the pay page.</summary>
[EditionFeature(Feature.HR)]
public interface IPayPageHost
{
    /// <summary>
    /// Shows a passing message on the pay page.
    /// </summary>
    void Notice(string sentence);
    /// <summary>
    /// Shows a failure message on the pay page.
    /// </summary>
    void Failure(string sentence);
    /// <summary>
    /// Tells the page its data changed and needs reloading.
    /// </summary>
    void Changed();
    /// <summary>
    /// Raised whenever a sheet opens or closes, so the page can redraw what lies over it.
    /// </summary>
    void SurfaceChanged();
    void OpenPay(Guid staffUid);
    void OpenPayslip(Guid payslipUid);
    void OpenAdvance(Guid? staffUid);
    /// <summary>
    /// The rows the sheets pick people from; the payment sheet rebuilds its list from these each
    /// time it opens.
    /// </summary>
    IReadOnlyList<PayListRow> People { get; }

    /// <summary>A notice about a payslip; by default only the sentence is shown.</summary>
    public void NoticeWithPayslip(string sentence, PayslipRef payslip) => Notice(sentence);

    /// <summary>Offers to share a payslip; does nothing by default.</summary>
    public void SharePayslip(PayslipRef payslip) { }

    /// <summary>Opens paying someone who is leaving; does nothing by default.</summary>
    public void OpenPayAfterLeaving(Guid staffUid, string name) { }
}
