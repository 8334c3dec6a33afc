/*
 * Signature of the handler that HostController.Start invokes for a named service.
 */
namespace Services.WCF.Hosting
{
    public delegate void ResumeHosting(string Name);
}
