/*
 * Represents a report about one post, serialized by Newtonsoft with opt-in membership. The
 * JsonProperty attributes sit on the private fields, so the JSON keys are the field names json,
 * postId, reason and deviceId. The public properties only wrap those fields and raise change
 * notifications through SetProperty.
 */
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;
using System.Net.Http;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class InappropriateContentReport : ObservableObject
    {
        /// <summary>
        /// Renaming any of these fields changes the key it is written under in the JSON.
        /// </summary>
        [JsonProperty]
        private string json;
        [JsonProperty]
        private long postId;
        [JsonProperty]
        private string reason;
        [JsonProperty]
        private string deviceId;

        public string Json
        {
            get => json;
            set
            {
                SetProperty(ref json, value);
            }
        }
        public long PostId
        {
            get => postId;
            set
            {
                SetProperty(ref postId, value);
            }
        }
        public string Reason
        {
            get => reason;
            set
            {
                SetProperty(ref reason, value);
            }
        }
        public string DeviceId
        {
            get => deviceId;
            set
            {
                SetProperty(ref deviceId, value);
            }
        }
    }
}
