/*
 * Holds one site's settings as a JSON-persisted observable object: name, host, protocol list and
 * an attached API handler. IDs come from MD5 checksums, and a favicon is fetched through the
 * handler's HTTP client and cached in private storage. A filter definition is looked up lazily and
 * used to work out starting pages. BooruProfileReducedForGallery reads just the name and host
 * under the same short JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Graphics;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces;
using DalbeNia.Emvvm.Base;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;

using Newtonsoft.Json;
using BooruNav.Services;

using KB = DalbeNia.BooruClient;
using System.IO;

using S = DalbeNia;

namespace DalbeNia.BooruClient.Models.Settings
{
	[JsonObject(MemberSerialization.OptIn)]
	public class BooruProfile : ObservableObject
	{
		#region Fields

		private bool hasFavIco;
		internal string id;
		internal string uuid;
		private BooruAPIHandler booruAPIHandler;
		private bool searchedForSSFD;
		private SuperSafeFilterDataDefinition ssfd;

		#endregion
		#region Privates

		private string FavIcoSource
		{
			get
			{
				if (Protocols?.Count > 0 && !string.IsNullOrEmpty(Fqdn))
				{
					return $@"{Protocols[0]}://{Fqdn.Split('/')[0]}/favicon.ico";
				}
				else
				{
					return null;
				}
			}
		}
		/// <summary>
		/// Returns true only when an OK response has been written to FavIcoPath; a non-OK status or
		/// any exception gives false, with TriedFetchingFavico set beforehand.
		/// </summary>
		internal async Task<bool> TryFetchFavIco()
		{
			if (BooruAPIHandler == null || string.IsNullOrWhiteSpace(Fqdn)) return false;
			if (!(BooruAPIHandler?.BooruProfile?.Protocols?.Count > 0)) return false;
			if (!TriedFetchingFavico) TriedFetchingFavico = true;
			try
			{
				HttpClient h = await BooruAPIHandler.GetHttpClientAsync();
				var favIconResponse = await S.Services.Web.GetRestResponseFromJson(h, BooruAPIHandler.GetImageRequestTo(new Uri(FavIcoSource)));
				if (favIconResponse.Status == System.Net.HttpStatusCode.OK)
				{
					// An older icon file is deleted and HasFavIco cleared first, so listeners see
					// false then true as the file is replaced.
					if (HasFavIco)
					{
						if (await FileManager.ExistsAsync(AppFolder.Private, FavIcoPath))
						{
							await FileManager.DeleteAsync(AppFolder.Private, FavIcoPath);
						}
						HasFavIco = false;
					}
					await FileManager.CreateFileAsyncSafe(AppFolder.Private, FavIcoPath, favIconResponse.Result, CompressionAlgorithm.None);
					HasFavIco = true;
					return true;
				}
			}
			catch (Exception e)
			{
				// ignore
			}
			return false;
		}

		#endregion
		#region Properties

		internal bool IsBlank { get; set; }
		internal bool IsCommand { get; set; }
		/// <summary>
		/// Sets the default background color for the fav ico
		/// <para/>Default is <see cref="BooruNav.Services.ThemeManager.CurrentTheme.TransparentColor"/>
		/// </summary>
		internal Color FavIcoBackgroundColor { get; set; } = ThemeManager.CurrentTheme.TransparentColor;
		internal Uri FavIcoUri { get => new Uri(FileManager.GetItemPath(AppFolder.Private, FavIcoPath, true)); }
		/// <summary>
		/// Hashing the host with the suffix gives each host one stable file name under the Cache
		/// folder.
		/// </summary>
		internal string FavIcoPath { get => $@"Cache{Path.DirectorySeparatorChar}{ChecksumHelper.GetChecksumFor(Fqdn + "-favicon.ico", ChecksumAlgorithm.MD5)}-favicon.ico"; }

		internal bool TriedFetchingFavico { get; set; }

		[JsonProperty("ico")]
		internal bool HasFavIco
		{
			get
			{
				return hasFavIco;
			}
			set
			{
				// A true value, such as one read from the "ico" key, also sets
				// TriedFetchingFavico.
				if (value && !TriedFetchingFavico) TriedFetchingFavico = true;
				// Path and URI listeners are notified only when SetProperty reports a change.
				if (SetProperty(ref hasFavIco, value))
				{
					OnPropertyChanged(nameof(FavIcoPath));
					OnPropertyChanged(nameof(FavIcoUri));
				}
			}
		}

		internal bool IsTestProfile { get; set; }

		internal string ID
		{
			get
			{
				// Computed once from FQDN and kept; changing FQDN later leaves ID unchanged unless
				// ID is set.
				if (id == null)
				{
					id = ChecksumHelper.GetChecksumFor(FQDN, ChecksumAlgorithm.MD5);
				}
				return id;
			}
			set
			{
				id = value;
			}
		}

		[JsonProperty("U")]
		internal string UUID
		{
			get
			{
				// Without a loaded "U" value, one is made from the current ticks and a random int,
				// hashed with MD5, and serialized from then on.
				if (uuid == null)
				{
					uuid = ChecksumHelper.GetChecksumFor($"{DateTime.Now.Ticks}{RandomGenerator.GetRandom(int.MinValue, int.MaxValue)}", ChecksumAlgorithm.MD5);
				}
				return uuid;
			}
			set
			{
				uuid = value;
			}
		}

		[JsonIgnore]
		internal bool TlsPrewarmed { get; set; }

		[JsonProperty("bah")]
		[JsonConverter(typeof(BooruAPIHandlerJsonConverter))]
		public BooruAPIHandler BooruAPIHandler
		{
			get
			{
				return booruAPIHandler;
			}
			set
			{
				// A replaced, different handler is detached from this profile; a new handler is
				// initialized with the current settings set and this profile before it is stored.
				if (booruAPIHandler != null && !ReferenceEquals(booruAPIHandler, value))
				{
					booruAPIHandler.BooruProfile = null;
				}

				if (value != null)
				{
					value.Initialize(BooruNav.State.SettingsSet, this);
				}
				booruAPIHandler = value;
			}
		}
		/// <summary>
		/// The obsolete members are setters only, so they read data stored under long key names and
		/// pass it to the short-keyed properties, but are never written out.
		/// </summary>
		[System.Obsolete]
		[JsonProperty(nameof(BooruAPIHandler))]
		[JsonConverter(typeof(BooruAPIHandlerJsonConverter))]
		public BooruAPIHandler BooruAPIHandlerEX
		{
			set
			{
				this.BooruAPIHandler = value;
			}
		}
		[System.Obsolete]
		[JsonProperty(nameof(Protocols))]
		public List<string> ProtocolsEX
		{
			set
			{
				this.Protocols = value;
			}
		}
		[JsonProperty("n")]
		public string Name { get; set; }
		[System.Obsolete]
		[JsonProperty(nameof(Name))]
		public string NameEX
		{
			set
			{
				this.Name = value;
			}
		}
		[JsonIgnore]
		public string Fqdn { get => FQDN; set => FQDN = value; }
		[JsonProperty("f")]
		public string FQDN { get; set; }
		[System.Obsolete]
		[JsonProperty(nameof(FQDN))]
		public string FQDNEX
		{
			set
			{
				this.FQDN = value;
			}
		}
		public string URL => Protocols[0] + "://" + FQDN;
		[JsonProperty("p")]
		public List<string> Protocols { get; set; } = new List<string>();

		internal SuperSafeFilterDataDefinition SSFD
		{
			get
			{
				// Before the manager is ready this returns null without marking the search, so a
				// later call retries; a null found after a search is kept.
				if (SuperSafeFilterManager.IsReady && !searchedForSSFD)
				{
					ssfd = SuperSafeFilterManager.GetSuperSafeFilterDefinitionFor(FQDN);
					searchedForSSFD = true;
				}
				return ssfd;
			}
		}

		/// <summary>
		/// (50,0) before a search, (0,0) with no definition. Otherwise 50, or 1 with tags, replaced
		/// by the definition's page unless -1. CurrentPage copies it, then StartPage is 0 with tags
		/// when TrustPostsBeforeId isn't -1. Tags, page 3, id 10 give (0,3).
		/// </summary>
		internal (int StartPage, int CurrentPage) StartPage
		{
			get
			{
				if (SSFD == null && searchedForSSFD)
				{
					return (0, 0);
				}

				if (!searchedForSSFD)
				{
					return (50, 0);
				}
				bool hasTags = BooruAPIHandler?.Settings?.Tags?.Count > 0;
				(int StartPage, int CurrentPage) rtn = (50, 0);

				if (hasTags)
				{
					rtn.StartPage = 1;
				}

				if (SSFD.InitialPageWithoutTags != -1 && !hasTags)
				{
					rtn.StartPage = SSFD.InitialPageWithoutTags;
				}
				else if (SSFD.InitialPageWithTags != -1 && hasTags)
				{
					rtn.StartPage = SSFD.InitialPageWithTags;
				}

				rtn.CurrentPage = rtn.StartPage;


				if (SSFD.TrustPostsBeforeId != -1 && hasTags)
				{
					rtn.StartPage = 0;
				}

				return rtn;
			}
		}

		[JsonProperty("NTBCT")]
		internal DateTime NextTagBundleCheckTime { get; set; } = DateTime.Now.AddDays(-7);
		[JsonProperty("TBET")]
		internal string TagBundleETag { get; set; } = string.Empty;

		#endregion
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class BooruProfileReducedForGallery
	{
		[JsonProperty("n")]
		public string Name { get; set; }
		[JsonProperty("f")]
		public string Fqdn { get; set; }
	}
}
