/*
 * Signature of the handler that HostController.ReStart invokes for a named service.
 */
namespace Services.WCF.Hosting
{
    public delegate void RecycleHosting(string Name);
}
