/*
 * Holds the name and state reported for one hosted service.
 */
using System;
namespace Services.WCF.Hosting
{
    [Serializable]
    public class HostControllerEntry
    {
        public string Name;
        public Services.WCF.Hosting.Status State;
    }

}
