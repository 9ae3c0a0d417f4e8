/*
 * Wraps a SettingsSet in an observable property; with opt-in serialization and no JsonProperty on
 * it, Json.NET neither reads nor writes this value.
 */
using Android.Runtime;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [Register("boorunav.Models.Settings.BaseSettings")]
    [JsonObject(MemberSerialization.OptIn)]
    public class BaseSettings : ObservableObject
    {
        private SettingsSet settingsSet;
        public SettingsSet SettingsSet { get => settingsSet; set => SetProperty(ref settingsSet, value); }
    }
}
