/*
 * Image-data variant for thumbnails that reports the Thumbnail cache and content types and enables
 * bitmap caching. Its local-URI flag starts true until ForceFileScanning clears it.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.ThumbnailImageData")]
    public class ThumbnailImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.Thumbnail;

        public override VisualContentType VisualContentType => VisualContentType.Thumbnail;

        public override bool BitmapCacheEnabled => true;



        /// <summary>
        /// Sets the flag to false; calling it again changes nothing further.
        /// </summary>
        internal void ForceFileScanning()
        {
            _lookedForLocalUri = false;
        }


        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
