/*
 * Holds one news entry as an observable model that Json.NET reads and writes, and derives its read
 * state and display colors from it. Every setter goes through SetProperty, so bound views see
 * changes. Read state is not stored in the item. It is recomputed on each access against the
 * latest read id held by the news manager, so raising that id marks older items as read without
 * touching them.
 */
using System;
using Android.Graphics;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using Newtonsoft.Json;

namespace BooruNav.Models
{
	[JsonObject(MemberSerialization.OptIn)]
	public class NewsItem : ObservableObject
	{
        [JsonProperty] private int id;
        [JsonProperty] private string? title;
        [JsonProperty] private string? text;
        [JsonProperty] private DateTime date;
        [JsonProperty] private string? linkURL;
        /// <summary>
        /// These four fields carry no attribute of their own; under opt-in serialization they reach
        /// JSON only through the short-keyed properties below.
        /// </summary>
        private string? profilePictureUrl;
        private string? regards;
        private string? thumbnailPictureUrl;
        private string? imagePictureUrl;

        public int Id { get => id; set => SetProperty(ref id, value); }
        public string? Title { get => title; set => SetProperty(ref title, value); }
        public string? Text { get => text; set => SetProperty(ref text, value); }
        public DateTime Date { get => date; set => SetProperty(ref date, value); }
        public string? LinkURL { get => linkURL; set => SetProperty(ref linkURL, value); }

        /// <summary>
        /// An item counts as read when its id is at or below the latest read id: with that id at 5,
        /// item 5 is read and item 6 is unread.
        /// </summary>
        internal bool HasBeenRead => Id <= State.NewsManager.NewsHistory.LatestNewsReadId;
        internal bool IsUnread => !HasBeenRead;
        internal bool HasUser => profilePictureUrl is not null && regards is not null;
        internal bool HasPicture => thumbnailPictureUrl is not null && imagePictureUrl is not null;

        [JsonProperty("ppu")] internal string? ProfilePictureUrl { get => profilePictureUrl; set => SetProperty(ref profilePictureUrl, value); }
        [JsonProperty("r")] internal string? Regards { get => regards; set => SetProperty(ref regards, value); }
        [JsonProperty("tpu")] internal string? ThumbnailPictureUrl { get => thumbnailPictureUrl; set => SetProperty(ref thumbnailPictureUrl, value); }
        [JsonProperty("ipu")] internal string? ImagePictureUrl { get => imagePictureUrl; set => SetProperty(ref imagePictureUrl, value); }

        /// <summary>
        /// Unread items get a tinted background and separator; read items get a transparent
        /// background and a gray separator.
        /// </summary>
        internal Color BackgroundColor => HasBeenRead ? Color.Transparent : ColorHelper.PlatformColorFromHexString("#11efcf33");
        internal Color SeparatorColor => HasBeenRead ? ColorHelper.PlatformColorFromHexString("#ff3a3a3a") : ColorHelper.PlatformColorFromHexString("#37efcf33");
    }
}
