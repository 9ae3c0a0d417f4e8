/*
 * In-memory session state holding the active search tags and start page; neither is serialized,
 * because neither carries JsonProperty.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Enums;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace BooruNav.Models.Settings
{
    [Android.Runtime.Register("boorunav.Models.Settings.RuntimeSettings")]
    [JsonObject(MemberSerialization.OptIn)]
    public class RuntimeSettings : BaseSettings
    {
        public ObservableCollection<TagReference> Tags
        {
            get
            {
                return _tags;
            }
            set
            {
                // Clears the NotIdentified flag on each incoming tag before the collection is
                // stored; a null collection skips the loop and is stored as null. Tags added later
                // through Add keep their flags.
                if (value != null)
                    foreach (TagReference tag in value)
                        //Remove identifier flag
                        tag.Type &= ~TagType.NotIdentified;
                _tags = value;
            }
        }
        public int StartFromPage { get; set; }
        private ObservableCollection<TagReference> _tags = new ObservableCollection<TagReference>();
    }
}
