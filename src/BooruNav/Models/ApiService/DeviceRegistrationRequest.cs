/*
 * Registration payload: the full device record plus a key and a PIN, sent under their own short
 * keys.
 */
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class DeviceRegistrationRequest : DeviceInformation
    {
        [JsonProperty("k")]
        internal string Key { get; set; }
        [JsonProperty("p")]
        internal string Pin { get; set; }

        /// <summary>
        /// Builds a new request from the listed members. SyncStatus and CanSelect are not among
        /// them, so the copy starts with their defaults, with CanSelect true. Name goes through its
        /// observable setter.
        /// </summary>
        internal DeviceRegistrationRequest Clone()
        {
            return new DeviceRegistrationRequest()
            {
                DeviceId = DeviceId,
                HasPin = HasPin,
                IsMatchingKey = IsMatchingKey,
                Key = Key,
                LastTimeSync = LastTimeSync,
                Manufacturer = Manufacturer,
                MatchKind = MatchKind,
                Model = Model,
                Name = Name,
                OperatingSystemKind = OperatingSystemKind,
                OperatingSystemName = OperatingSystemName,
                OperatingSystemVersion = OperatingSystemVersion,
                Pin = Pin,
                SyncSettingsReduced = SyncSettingsReduced
            };
        }
    }
}
