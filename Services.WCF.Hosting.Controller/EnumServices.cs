/*
 * Signature of the handler that returns the current list of hosted entries.
 */
namespace Services.WCF.Hosting
{
    public delegate HostControllerEntry[] EnumServices();
}
