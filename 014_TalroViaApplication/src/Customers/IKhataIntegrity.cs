namespace TalroVia.Application.Customers;

public interface IKhataIntegrity
{
    /// <summary>
    /// The trigger records why the check ran.
    /// </summary>
    KhataIntegrityReport Run(KhataCheckTrigger trigger);
}
