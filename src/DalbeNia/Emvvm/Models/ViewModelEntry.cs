/*
 * Pairs a kind string with a view-model so the custom converter can store and restore it
 * polymorphically.
 */
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    [JsonConverter(typeof(ViewModelJsonConverter))]
    class ViewModelEntry : IStatefulAsJson
    {
        /// <summary>
        /// Forwards saved state to the wrapped view-model; with a null Value the getter yields null
        /// and the setter does nothing.
        /// </summary>
        [JsonIgnore]
        string IStatefulAsJson.StateJson { get => ((IStatefulAsJson)Value)?.StateJson; set { if (Value != null) { ((IStatefulAsJson)Value).StateJson = value; } } }


        [JsonProperty("k")]
        internal string Kind { get; set; }

        [JsonProperty("v")]
        internal ObservableViewModel Value { get; set; }
    }
}
