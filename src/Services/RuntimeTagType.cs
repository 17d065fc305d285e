/*
 * Numeric codes classifying runtime tags, from Boolean 0 through Debug 7.
 */
using Newtonsoft.Json;

namespace AlvaTix.CloudClient.Services;

public enum RuntimeTagType
{
    Boolean = 0,
    Analog = 1,
    Counter = 2,
    Totalizer = 3,
    Energy = 4,
    Alarm = 5,
    Status = 6,
    Debug = 7
}
