/*
 * Marks a BasicImageData as a zoom image for caching and visual content type, turns on bitmap
 * caching, and starts with the local URI lookup already flagged as done.
 */
using KB = DalbeNia.BooruClient;

namespace DalbeNia.BooruClient.Models.ImageData
{
	[Android.Runtime.Register("boorunav.Models.NonBindable.ZoomImageData")]
	public class ZoomImageData : DalbeNia.Booru.Models.BasicImageData
	{
		internal override BooruNav.Enums.CacheType CacheType => BooruNav.Enums.CacheType.ZoomImage;
		public override BooruNav.Interfaces.VisualContentType VisualContentType => BooruNav.Interfaces.VisualContentType.ZoomImage;
		public override bool BitmapCacheEnabled => true;
		protected override bool _lookedForLocalUri { get; set; } = true;
	}
}
