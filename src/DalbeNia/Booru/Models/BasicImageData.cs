/*
 * Holds one image's metadata (byte size, dimensions, MIME type, remote URI and optional local
 * gallery URI) and loads a decoded Android Bitmap for it on demand. Reading Bitmap or changing
 * BitmapEnabled runs UpdateBitmap, which may first look for a local copy. It then hands
 * OperationsManager either a decode of cached bytes (GetImmediateBitmapStream) or a load from
 * local storage or the network (GetNetworkBitmapStream). Both paths end in UseBitmapStream, which
 * refreshes dimensions and MIME type and assigns a resized bitmap. Media-type flags are derived
 * lazily from extension and MIME type, and the last published display size is shared by all
 * instances through static fields.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Android.Graphics;
using Android.Media;

using BooruNav;
using BooruNav.Enums;
using BooruNav.Interfaces;
using BooruNav.Models.Settings;
using BooruNav.Services;

using DalbeNia.BooruClient.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;

using Newtonsoft.Json;

using Path = System.IO.Path;

namespace DalbeNia.Booru.Models;

/// <summary>
/// With opt-in serialization only the JsonProperty members are written, so the bitmap, local file
/// state and cached flags are rebuilt after deserializing.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
[Android.Runtime.Register("boorunav.Models.NonBindable.BasicImageData")]
public class BasicImageData :
	ObservableObject {
	private Bitmap bitmap;
	private bool bitmapEnabled;
	private string fileName;
	private string lowerCaseFileName;
	private bool bitmapLoaded;
	private Android.Net.Uri localUri;
	private string localRelativePath;
	/// <summary>
	/// Nullable caches where null means not yet computed; the Is* properties fill them on first
	/// read and the LocalUri setter clears them.
	/// </summary>
	private bool? isAnimated;
	private string _filenameExtension;
	private bool? isGif;
	private bool? isWebM;
	private bool? isMP4;
	private bool? isOSCompatibleVideo;
	private bool? isOSCompatibleMedia;
	private DisplayHandler displayHandler;
	/// <summary>
	/// Non-null while GetNetworkBitmapStream has a load in flight; a second load attempt sees it
	/// and returns, and disabling the bitmap cancels through it.
	/// </summary>
	private CancellationTokenSource cancellationTokenSource;
	private bool _forceAllowLookForFileInGallery;
	/// <summary>
	/// Static, so every instance reads and writes the same broadcast size.
	/// </summary>
	private static double broadcastDisplayWidth;
	private static double broadcastDisplayHeight;

	internal ImageDataItem ImageDataItem { get; set; }

	[JsonProperty("sib")]
	public int? SizeInBytes { get; set; }
	[JsonProperty("x")]
	public double Width { get; set; }
	[JsonProperty("y")]
	public double Height { get; set; }
	[JsonProperty("mt")]
	public string MimeType { get; set; }
	[JsonProperty("u")]
	public Uri Uri { get; set; }
	public string Url => Uri?.AbsoluteUri;

	private bool IsCached { get; set; }
	internal virtual CacheType CacheType => CacheType.None;

	/// <summary>
	/// Reading has a side effect: it runs UpdateBitmap with the current BitmapEnabled, which may
	/// start a load, and returns whatever bitmap exists now, null until that load finishes.
	/// </summary>
	public Bitmap Bitmap {
		get {
			_ = this.UpdateBitmap(this.BitmapEnabled);
			return this.bitmap;
		}
		private set {
			 _ = this.SetProperty(ref this.bitmap, value);
			this.BitmapLoaded = value != null;
		}
	}
	public bool BitmapEnabled {
		get => this.bitmapEnabled;
		set {
			// Changes are ignored once loading has failed for good or when the type is not a
			// displayable image or video, so bitmapEnabled stays false for those.
			if (this.CannotLoad || !this.IsOSCompatibleMedia) { return; }
			if (this.SetProperty(ref this.bitmapEnabled, value)) {
				_ = this.UpdateBitmap(this.bitmapEnabled);
			}
		}
	}
	public bool FauxImage { get; set; }
	public double Pixels => this.Width * this.Height;
	/// <summary>
	/// Computed once and cached. A URL with an extension uses its last segment; otherwise the MIME
	/// subtype is appended, e.g. .../abc with image/jpeg gives "abc.jpg". Without either, it stays
	/// null and is retried on the next read.
	/// </summary>
	internal string FileName {
		get {
			if (this.fileName != null) { return this.fileName; }
			if (this.Uri != null) {
				if (Path.HasExtension(this.Uri.AbsoluteUri)) {
					this.fileName = Path.GetFileName(this.Uri.ToString());
				} else if (this.MimeType != null) {
					this.fileName = Path.GetFileName(this.Uri.ToString()) + "." + this.MimeType[(this.MimeType.IndexOf('/') + 1)..].Replace(
						"jpeg", "jpg");
				}
                // A query that follows the last dot is cut off, e.g. "a.png?v=2" becomes "a.png".
                if (this.fileName != null && this.fileName.LastIndexOf("?") > this.fileName.LastIndexOf(".")) {
                    this.fileName = this.fileName.Substring(0, this.fileName.LastIndexOf("?"));
                }
            }
			return this.fileName;
		}
	}
	internal string LowerCaseFileName => this.lowerCaseFileName ??= this.FileName?.ToLower();
	[JsonProperty("BCE")]
	public virtual bool BitmapCacheEnabled { get; set; }
	public bool BitmapLoaded {
		get => this.bitmapLoaded;
		set => this.SetProperty(ref this.bitmapLoaded, value);
	}
	[JsonIgnore]
	internal Android.Net.Uri LocalUri {
		get => this.localUri;
		set {
			if (this.SetProperty(ref this.localUri, value) && value != null) {
				this.isAnimated = null;
				this.isGif = null;
				this.isWebM = null;
				this.isMP4 = null;
				this.isOSCompatibleVideo = null;
				this.isOSCompatibleMedia = null;
			}
		}
	}
	[JsonIgnore]
	internal string LocalRelativePath { get => this.localRelativePath; set => this.localRelativePath = value; }
	private string LowercaseFilenameExtension {
		get {
			if (this._filenameExtension != null) { return this._filenameExtension; }
			// The local relative path wins over the remote URI, and the result is cached once
			// found.
			if (this.LocalUri == null && this.Uri == null) { return string.Empty; }
			string relativePath = this.LocalRelativePath ?? this.Uri.ToString();

			// Keeps only the last path segment after either slash kind, then drops any query, e.g.
			// "sub\img.WEBP?x=1" gives ".webp".
			if (relativePath.Contains("/")) {
				relativePath = relativePath[(relativePath.LastIndexOf("/") + 1)..];
			}
			if (relativePath.Contains("\\")) {
				relativePath = relativePath[(relativePath.LastIndexOf("\\") + 1)..];
			}
			if (relativePath.Contains("?")) {
				relativePath = relativePath[..relativePath.IndexOf("?")];
			}
			return this._filenameExtension = Path.HasExtension(relativePath)
				? Path.GetExtension(relativePath).ToLower() : string.Empty;
		}
	}
	internal bool IsAnimated => (this.isAnimated ??= this.IsGif || this.IsWebM || this.IsMP4);
	internal bool IsGif => (this.isGif
			??= (this.LocalUri != null || this.Uri != null)
				&& (this.LowercaseFilenameExtension.Equals(".gif", StringComparison.Ordinal)
					|| (this.MimeType != null && this.MimeType.EndsWith("gif"))));
	internal bool IsWebM => (this.isWebM
			??= (this.LocalUri != null || this.Uri != null)
				&& (this.LowercaseFilenameExtension.Equals(".webm", StringComparison.Ordinal)
					|| (this.MimeType != null && this.MimeType.EndsWith("webm"))));
	internal bool IsMP4 => (this.isMP4
			??= (this.LocalUri != null || this.Uri != null)
				&& (this.LowercaseFilenameExtension.Equals(".mp4", StringComparison.Ordinal)
					|| (this.MimeType != null && this.MimeType.EndsWith("mp4"))));
	/// <summary>
	/// Counts as playable video only when animated, not a GIF, and handled by BooruNav rather than
	/// Glide.
	/// </summary>
	internal bool IsOSCompatibleVideo => (this.isOSCompatibleVideo
			??= !this.IsGif && this.IsAnimated && this.DisplayHandler == DisplayHandler.BooruNav);
	/// <summary>
	/// A match on either the extension or the MIME suffix is enough, e.g. MIME "image/png" with no
	/// extension still counts.
	/// </summary>
	internal bool IsOSCompatibleMedia => (this.isOSCompatibleMedia
			??= this.IsGif || this.IsOSCompatibleVideo
				|| this.LowercaseFilenameExtension.Equals(".jpg", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("jpg"))
				|| this.LowercaseFilenameExtension.Equals(".jpeg", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("jpeg"))
				|| this.LowercaseFilenameExtension.Equals(".bmp", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("bmp"))
				|| this.LowercaseFilenameExtension.Equals(".png", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("png"))
				|| this.LowercaseFilenameExtension.Equals(".webp", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("webp"))
				|| this.LowercaseFilenameExtension.Equals(".heif", StringComparison.Ordinal)
				|| (this.MimeType != null && this.MimeType.EndsWith("heif")));
	internal DisplayHandler DisplayHandler {
		get {
			// None is replaced on first read (GIFs go to Glide, everything else to BooruNav), and
			// the choice then sticks.
			return this.displayHandler == DisplayHandler.None
				? this.displayHandler = this.IsGif ? DisplayHandler.Glide : DisplayHandler.BooruNav
				: this.displayHandler;
		}
		set => this.displayHandler = value;
	}
	private bool CannotLoad { get; set; }
	/// <summary>
	/// Does nothing for a null stream. Positive probed sizes and a non-null type overwrite the
	/// stored values, which then feed the decode size. Cancellation is checked only between the
	/// probe and the decode.
	/// </summary>
	private static async Task UseBitmapStream(BitmapRequestInfo bri, Stream stream) {
		if (stream == null) { return; }
		BasicImageData bid = bri.BasicImageData;
		CancellationToken cancellationToken = bri.CancellationToken;
		(double, double, string) mediaDimensions
			= await BooruNav.Droid.PlatformUtils.BitmapHelper.GetBitmapDimensionsFromStream(stream).ConfigureAwait(false);
		if (mediaDimensions.Item1 > 0) {
			bid.Width = mediaDimensions.Item1;
		}
		if (mediaDimensions.Item2 > 0) {
			bid.Height = mediaDimensions.Item2;
		}
		if (mediaDimensions.Item3 != null) {
			bid.MimeType = mediaDimensions.Item3;
		}
		if (cancellationToken.IsCancellationRequested) { return; }
		// The dimension probe consumed the stream, so it must be rewound before decoding.
		_ = stream.Seek(0, SeekOrigin.Begin);
		bid.Bitmap = await BooruNav.Droid.PlatformUtils.BitmapHelper.GetResizedBitmapFromStream(stream,
			(bid.Width, bid.Height, bid.MimeType, bid.VisualContentType),
			(bid.DecodeWidth, bid.DecodeHeight), true);
	}
	/// <summary>
	/// Wraps cached bytes in a MemoryStream; any exception is swallowed, leaving Bitmap null.
	/// </summary>
	private static async Task GetImmediateBitmapStream(object sender, object parameter) {
		BitmapRequestInfo bri = (BitmapRequestInfo)parameter;
		try {
			using DownloadResult downloadResult
				= new(DownloadResultStatus.Success, new MemoryStream(bri.Bytes));

			await UseBitmapStream(bri, downloadResult.Result).ConfigureAwait(false);
		} catch (Exception) {
		}
	}
	private static async Task GetNetworkBitmapStream(object sender, object parameter) {
		BitmapRequestInfo bri = (BitmapRequestInfo)parameter;
		BasicImageData bid = bri.BasicImageData;
		// An already loaded bitmap starts as Success so the switch below does nothing.
		DownloadResultStatus drs = bid.BitmapLoaded ? DownloadResultStatus.Success : DownloadResultStatus.Error;
		try {
			if (!bid.BitmapLoaded) {
				// Another load already owns the token source, so this call leaves it alone.
				if (bid.cancellationTokenSource != null) {
					return;
				}
				_ = (bid.cancellationTokenSource = new CancellationTokenSource());
				CancellationToken cancellationToken = bid.cancellationTokenSource.Token;
				bri.CancellationToken = cancellationToken;
				if (bid.LocalUri != null) {
					Stream stream = await FileManager.ReadFileToStreamAsync(
						AppFolder.BooruNavPictures,
						bid.LocalRelativePath).ConfigureAwait(false);
					using DownloadResult downloadResult
						= new(DownloadResultStatus.Success, stream);

					// Once the local file is used, the cached copy of the remote image is removed
					// from LruCache.
					if (bid.IsCached) {
						_ = LruCache.TryRemove(bid.Uri.AbsoluteUri);
						bid.IsCached = false;
					}
					drs = DownloadResultStatus.Success;
					if (downloadResult.Status == DownloadResultStatus.Success) {
						await UseBitmapStream(bri, downloadResult.Result).ConfigureAwait(false);
					}
				} else {
					// Without a selected profile's handler there is no way to download, so this
					// counts as Error and is retried below.
					BooruAPIHandler handler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler;
					if (handler == null) {
						drs = DownloadResultStatus.Error;
					} else {
						HttpClient httpClient = await handler.GetHttpClientAsync().ConfigureAwait(false);
						using HttpClientDownloadWithProgress download = new(httpClient, handler.GetImageRequestTo(bid.Uri), cancellationToken);
						using DownloadResult result = await download.StartDownload().ConfigureAwait(false);
						drs = result.Status;
						if (result.Status == DownloadResultStatus.Success) {
							// A successful cache store sets IsCached, which lets a later
							// UpdateBitmap take the cached-bytes path through LruCache.TryLookup.
							bool storeOnCache
								= await LruCache.Store(bid.CacheType, result.Result, bid.Uri).ConfigureAwait(false);
							if (storeOnCache) {
								bid.IsCached = true;
							}
							await UseBitmapStream(bri, result.Result).ConfigureAwait(false);
						}
					}
				}
			}
		} catch (Exception) {
			// Any exception marks the image as unloadable, so BitmapEnabled ignores further
			// enables; the Error status still schedules a retry below.
			bid.CannotLoad = true;
			drs = DownloadResultStatus.Error;
		}
		// Cleared after each attempt that gets here, so a later call can start a new load.
		_ = GCHelper.DisposeAndSetNull(ref bid.cancellationTokenSource);
		switch (drs) {
			case DownloadResultStatus.Invalid:
				bid.CannotLoad = true;
				break;
			case DownloadResultStatus.Error:
				// Error retries after a random wait drawn between 1000 and 2500 ms, and passes
				// that value to the new request; Invalid marks the image unloadable instead.
				int delayDueToRetrying = RandomGenerator.GetRandom(
					1000, 2500);
				await Task.Delay(delayDueToRetrying).ConfigureAwait(false);
				OperationsManager.AddImmediateOperation(bid,
					new BitmapRequestInfo() { BasicImageData = bid, DelayDueToRetrying = delayDueToRetrying },
					GetNetworkBitmapStream);
				break;
		}
	}
	/// <summary>
	/// Anything other than a full image counts as already looked for, so gallery lookup runs only
	/// for full images.
	/// </summary>
	internal bool HaveLookedForFileInGallery
		=> this._lookedForLocalUri || this.VisualContentType != VisualContentType.FullImage;
	protected virtual bool _lookedForLocalUri { get; set; }
	internal async Task LookForFileInGalleryAsync() {
		if (!FileManager.CanSaveDownloads) {
			return;
		}
		if (!this._forceAllowLookForFileInGallery && this.HaveLookedForFileInGallery) {
			return;
		}
		// Marked before the ad-free and settings checks, so those checks are not repeated on every
		// bitmap read; when downloads cannot be saved, the image stays unmarked and is checked
		// again.
		this._lookedForLocalUri = true;
		if (State.IAPManager?.IsAdFree != true) {
			return;
		}
		SettingsSet settings = State.SettingsSet;
		if (settings?.DeviceSettings?.LoadContentFromLocalIfAvailable != true) {
			return;
		}
		this._forceAllowLookForFileInGallery = false;
		await DownloadManager.SetLocalUriAsync(this.ImageDataItem.BooruProfile, this.ImageDataItem);
	}
	/// <summary>
	/// Reopens the lookup only when none has been recorded and no local file is known.
	/// </summary>
	internal void ForceAllowLookForFileInGallery() {
		if (!this._lookedForLocalUri && this.LocalUri == null) {
			this._forceAllowLookForFileInGallery = true;
			this._lookedForLocalUri = false;
		}
	}
	/// <summary>
	/// Only non-animated images handled by BooruNav are decoded or released here. Enabling with no
	/// bitmap uses cached bytes when caching is on, there is no local file and the cache has the
	/// URI; otherwise it schedules a full load. Disabling cancels work in flight and frees the
	/// bitmap.
	/// </summary>
	private async Task UpdateBitmap(bool enabled = true, int delayDueToRetrying = 0) {
		if (enabled && !this.HaveLookedForFileInGallery) {
			await this.LookForFileInGalleryAsync().ConfigureAwait(false);
		}
		if (this.DisplayHandler == DisplayHandler.BooruNav && !this.IsAnimated) {
			if (this.bitmap == null && enabled) {
				if (this.BitmapCacheEnabled && this.LocalUri == null && this.IsCached
						&& LruCache.TryLookup(this.Uri, out byte[] bytes)) {
					OperationsManager.AddImmediateOperation(this,
						new BitmapRequestInfo() { BasicImageData = this, Bytes = bytes, DelayDueToRetrying = delayDueToRetrying },
						GetImmediateBitmapStream);
				} else {
					OperationsManager.AddPendingOperation(this,
						new BitmapRequestInfo() { BasicImageData = this, DelayDueToRetrying = delayDueToRetrying },
						GetNetworkBitmapStream, delayDueToRetrying);
				}
			} else if (!enabled) {
				try {
					this.cancellationTokenSource?.Cancel(false);
				} catch (ObjectDisposedException) { } catch (Exception) { }
				_ = OperationsManager.CancelIfHasPendingOperation(this);
				if (this.BitmapLoaded) {
					// Held because the setter below nulls the field, and the bitmap is recycled
					// only after bindings have been told it is gone.
					Bitmap b = this.bitmap;
					this.BitmapLoaded = false;
					this.Bitmap = null;
					b.Recycle();
				}
			}
		}
	}
	/// <summary>
	/// Raises change notifications, then publishes this instance's display size into the shared
	/// static fields.
	/// </summary>
	internal void UpdateSizes() {
		this.OnPropertyChanged(nameof(this.DisplayWidth));
		this.OnPropertyChanged(nameof(this.DisplayHeight));
		BroadcastDisplayWidth = this.DisplayWidth;
		BroadcastDisplayHeight = this.DisplayHeight;
	}
	[JsonProperty("VCT")]
	public virtual VisualContentType VisualContentType { get; set; }
	public double BroadcastDisplayWidth {
		// Zero means unset, so the first read seeds it from this instance; the setter notifies
		// only this instance even though the value is shared.
		get => broadcastDisplayWidth == 0 ? broadcastDisplayWidth = this.DisplayWidth : broadcastDisplayWidth;
		set => _ = this.SetProperty(ref broadcastDisplayWidth, value);
	}
	internal static double StaticBroadcastDisplayWidth => broadcastDisplayWidth;
	public double BroadcastDisplayHeight {
		get => broadcastDisplayHeight == 0 ? broadcastDisplayHeight = this.DisplayHeight : broadcastDisplayHeight;
		set => _ = this.SetProperty(ref broadcastDisplayHeight, value);
	}
	internal static double StaticBroadcastDisplayHeight => broadcastDisplayHeight;
	/// <summary>
	/// Recomputed through VisualAdjuster on every read, with no extra operation applied.
	/// </summary>
	public double DisplayWidth => State.VisualAdjuster.GetAdjustedDisplay(
		(this.Width, this.Height), this.VisualContentType, AdditionalOperation.None).Item1;
	public double DisplayHeight => State.VisualAdjuster.GetAdjustedDisplay(
		(this.Width, this.Height), this.VisualContentType, AdditionalOperation.None).Item2;
	/// <summary>
	/// Takes the adjuster's proportionally scaled decode size, fits it to the device's maximum
	/// texture size, and never returns more than the source width, so decoding never upscales.
	/// </summary>
	public double DecodeWidth {
		get {
			(double width, double height) = State.VisualAdjuster.GetAdjustedDecode(
				(this.Width, this.Height), this.VisualContentType, AdditionalOperation.ScaleProportionally);
			(width, height) = ScaleHelper.DownscaleToFitDimensions((width, height),
				BooruNav.Services.DeviceResourcesManager.MaximumTextureSizeForDevice);
			return Math.Min(this.Width, width);
		}
	}
	public double DecodeHeight {
		get {
			(double width, double height) = State.VisualAdjuster.GetAdjustedDecode(
				(this.Width, this.Height), this.VisualContentType, AdditionalOperation.ScaleProportionally);
			(width, height) = ScaleHelper.DownscaleToFitDimensions((width, height),
				BooruNav.Services.DeviceResourcesManager.MaximumTextureSizeForDevice);
			return Math.Min(this.Height, height);
		}
	}
	[JsonProperty("BRE")]
	public virtual bool BitmapResizingEnabled { get; set; } = true;
	private class BitmapRequestInfo {
		internal byte[] Bytes { get; set; }
		internal int DelayDueToRetrying { get; set; }

		internal BasicImageData BasicImageData { get; set; }
		internal CancellationToken CancellationToken { get; set; }

		/// <summary>
		/// A request compares equal to the image it wraps, matching calls that pass the image
		/// itself, such as CancelIfHasPendingOperation(this).
		/// </summary>
		public override bool Equals(object obj)
			=> base.Equals(obj) || this.BasicImageData.Equals(obj) || (obj != null && obj.Equals(this.BasicImageData));

		/// <summary>
		/// The hash combines the URI's hash with the content-type value.
		/// </summary>
		public override int GetHashCode()
			=> this.BasicImageData.Uri.GetHashCode() + (int)this.BasicImageData.VisualContentType;
	}
}
