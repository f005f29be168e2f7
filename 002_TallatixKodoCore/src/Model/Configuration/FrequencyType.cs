/*
 * How often a backup runs. Daily is 0, so it is also the default value.
 */
namespace Tallatix.Kodo.Core.Model.Configuration
{
    public enum FrequencyType
    {
        Daily = 0, 
        FirstDayOfMonth = 1,
        LastDayOfMonth = 2,
        OnceAMonth = 3
    }
}
