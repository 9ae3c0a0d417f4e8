/*
 * Image-data variant for medium images that reports the MediumImage cache and content types and
 * turns bitmap caching on.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.MediumImageData")]
    public class MediumImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.MediumImage;

        public override VisualContentType VisualContentType => VisualContentType.MediumImage;

        public override bool BitmapCacheEnabled => true;

        /// <summary>
        /// Every instance starts with this flag already true.
        /// </summary>
        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
