/*
 * Image-data variant for large images that reports the LargeImage cache and content types and
 * turns bitmap caching on.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.LargeImageData")]
    public class LargeImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.LargeImage;

        public override VisualContentType VisualContentType => VisualContentType.LargeImage;

        public override bool BitmapCacheEnabled => true;

        /// <summary>
        /// Every instance starts with this flag already true.
        /// </summary>
        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
