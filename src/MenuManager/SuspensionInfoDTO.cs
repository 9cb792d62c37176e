/*
 * Models a nested JSON body for Newtonsoft.Json: suspension_info contains suspension, which holds
 * suspend_until and reason. The constructors create the inner objects, so a new SuspensionInfoDTO
 * can have its suspension fields set without null checks.
 */
using Newtonsoft.Json;

namespace MenuManager
{
    public class SuspensionInfoDTO
    {
        public SuspensionInfoDTO()
        {
            Suspension_info = new Suspension_info();
        }

        [JsonProperty("suspension_info")]
        public Suspension_info Suspension_info { get; set; }
    }
    public class Suspension_info
    {
        public Suspension_info()
        {
            Suspension = new Suspension();
        }

        [JsonProperty("suspension")]
        public Suspension Suspension { get; set; }
    }

    public class Suspension
    {
        [JsonProperty("suspend_until")]
        public long Suspend_until { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }


}
