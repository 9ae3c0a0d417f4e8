/*
 * Image-data variant for full-size images that reports the FullImage cache and content types and
 * turns bitmap caching on.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    /// <summary>
    /// Exposes the class to Android under this Java-side name.
    /// </summary>
    [Register("boorunav.Models.NonBindable.FullImageData")]
    public class FullImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.FullImage;

        public override VisualContentType VisualContentType => VisualContentType.FullImage;

        public override bool BitmapCacheEnabled => true;
    }
}
