/*
 * Base for stored settings groups that adds a signing date and version; a version of 0 means unset
 * and is replaced on the first read.
 */
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.Settings
{
	[JsonObject(MemberSerialization.OptIn)]
	[Android.Runtime.Register("boorunav.Models.Settings.StorableSettings")]
	public class StorableSettings : BaseSettings
	{
		/// <summary>
		/// Defaults to year 1, the same value as DateTime.MinValue.
		/// </summary>
		[JsonProperty("sws")]
		public virtual DateTime SignedWithDate { get; set; } = new DateTime(1, 1, 1, 0, 0, 0);

		[Obsolete]
		[JsonProperty("SignedWithDate")]
		public virtual DateTime SignedWithDateEX { set { SignedWithDate = value; } }

		private int signedWithVersion;

		protected virtual int LatestVersion => 1;

		[JsonProperty("swv")]
		public virtual int SignedWithVersion
		{
			get
			{
				// Lazily stores LatestVersion, which is 1 unless overridden, so a missing or zero
				// value reads and saves as 1.
				if (signedWithVersion == 0)
					signedWithVersion = LatestVersion;
				return signedWithVersion;
			}
			set
			{
				SetProperty(ref signedWithVersion, value);
			}
		}

		[Obsolete]
		[JsonProperty("SignedWithVersion")]
		public virtual int SignedWithVersionEX { set { SetProperty(ref signedWithVersion, value); } }
	}
}
