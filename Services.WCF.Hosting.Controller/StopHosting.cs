/*
 * Signature of the handler that HostController.Stop invokes for a named service.
 */
namespace Services.WCF.Hosting
{
    public delegate void StopHosting(string Name);
}
