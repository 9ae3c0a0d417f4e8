/*
 * Signed-in user profile from the server. Json.NET fills it from short keys, and internal helpers
 * derive display text from it. ServicesUrls arrives nested, so its addresses are parsed while this
 * object is read.
 */
using System;
using Newtonsoft.Json;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class UserInfoResponse : ObservableObject
    {
        /// <summary>
        /// True only when a picture exists and its location type is not None.
        /// </summary>
        internal bool HasProfilePicture { get { return ProfilePicture != null && ProfilePicture.Type != DalbeNia.Enums.ResourceLocationType.None; } }

        /// <summary>
        /// Any kind other than Anonymous counts as logged in.
        /// </summary>
        internal bool IsLoggedIn { get { return Kind != UserKind.Anonymous; } }

        /// <summary>
        /// Uses the server title when present; otherwise it falls back to the display name of the
        /// user kind.
        /// </summary>
        internal string DisplayTitle { get { return string.IsNullOrWhiteSpace(Title) ? DataModelHelper.GetDisplayNameForEnum(Kind) : Title; } }

        /// <summary>
        /// Appends the tag after "#" only when one exists, so "kai" with tag "42" becomes "kai#42".
        /// </summary>
        internal string UsernameWithUsertag { get { return string.IsNullOrWhiteSpace(Usertag) ? Username : Username + "#" + Usertag; } }

        [JsonProperty("k")]
        public UserKind Kind { get; set; }
        [JsonProperty("u")]
        public string Username { get; set; }
        [JsonProperty("h")]
        public string Usertag { get; set; }
        [JsonProperty("t")]
        public string Title { get; set; }
        [JsonProperty("a")]
        public string Activity { get; set; }
        [JsonProperty("s")]
        public UserStatus Status { get; set; }
        [JsonProperty("pp")]
        public ResourceLocation ProfilePicture { get; set; }
        [JsonProperty("ph")]
        public ResourceLocation ProfileHeader { get; set; }
        [JsonProperty("pc")]
        public bool PermissionsChanged { get; set; }
        /// <summary>
        /// Starts false, so sync stays off unless the server sends true.
        /// </summary>
        [JsonProperty("se")]
        public bool IsSyncEnabled { get; set; } = false;
        [JsonProperty("su")]
        public ServicesUrls ServicesUrls { get; set; }
    }

}
