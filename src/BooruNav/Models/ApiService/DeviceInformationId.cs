/*
 * Carries only a device id, under the same "i" key DeviceInformation uses.
 */
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class DeviceInformationId
    {
        [JsonProperty("i")]
        public long DeviceId { get; set; }
    }
}
