/*
 * Values are bit flags and may combine; for example, ENABLED | ACTIVE gives 5.
 */
using System;
namespace Services.WCF.Hosting
{
    [Flags]
    public enum Status
    {
        NONE = 0,
        ENABLED = 1,
        DISABLED = 2,
        ACTIVE = 4,
        INACTIVE = 8
    }
}
