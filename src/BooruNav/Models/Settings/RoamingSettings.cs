/*
 * Empty settings group that stores only the members it inherits.
 */
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
	[Android.Runtime.Register("boorunav.Models.Settings.RoamingSettings")]
	[JsonObject(MemberSerialization.OptIn)]
	public class RoamingSettings : StorableSettings
	{
	}
}
