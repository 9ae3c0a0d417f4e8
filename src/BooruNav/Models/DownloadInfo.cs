/*
 * Holds one media download as an observable, partly persisted record. It takes its source URI from
 * the largest image rendition it has, and builds the target path and a flat name for its resumable
 * state file from the destination folder and file name. Status-derived flags and display texts are
 * exposed for binding. The download pipeline moves it between states through the Notify methods,
 * and LockAndNotifyDownloadStarting creates a CancellationTokenSource whose presence marks the
 * record as locked until Unlock drops it. LogToFile and UnlogFromFile queue background work that
 * saves or deletes a gzip-compressed JSON copy of the record, tracked by LoggedTo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Android.OS;
using Android.Runtime;

using BooruNav.Enums;
using BooruNav.Services;

using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.Emvvm.Base;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Services;

using Newtonsoft.Json;
using Xamarin.Essentials;

namespace BooruNav.Models
{
    /// <summary>
    /// Opt-in serialization means only members marked JsonProperty survive a JSON round-trip,
    /// including the two private byte counters; status, progress, error text and the token source
    /// are not persisted.
    /// </summary>
    [Register("boorunav.Models.DownloadInfo")]
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    internal class DownloadInfo : ObservableObject, IComparable<DownloadInfo>
    {
        [JsonProperty("BP")]
        internal string BooruProfileID { get; set; } = string.Empty;
        [JsonProperty("BPU")]
        internal string BooruProfileUUID { get; set; } = string.Empty;
        [JsonProperty("i")]
        internal int Id { get; set; }
        [JsonProperty("p")]
        internal ImageDataItem ImageDataItem { get; set; }
        /// <summary>
        /// Takes the first non-null rendition, from full image down to thumbnail, and needs
        /// ImageDataItem plus at least one rendition to be non-null.
        /// </summary>
        internal Uri Uri
        {
            get
            {
                return (ImageDataItem.FullImage ??
                        ImageDataItem.ZoomImage ??
                        ImageDataItem.LargeImage ??
                        ImageDataItem.MediumImage ??
                        ImageDataItem.Thumbnail).Uri;
            }
        }

        [JsonProperty("df")]
        internal string DestinationFolder { get; set; }
        [JsonProperty("dfn")]
        internal string DestinationFileName { get; set; }

        /// <summary>
        /// The byte counters are persisted under short keys, so a restored record can still show
        /// the size it had reached.
        /// </summary>
        [JsonProperty("tb")]
        private long? totalBytes;
        [JsonProperty("db")]
        private long? downloadedBytes;
        private string statusText = string.Empty;
        private int downloadProgress = 0;
        /// <summary>
        /// A new or restored record starts as Queued, because Status itself is not serialized.
        /// </summary>
        private DownloadStatus status = DownloadStatus.Queued;
        private bool isInvalid = false;
        private string errorMessage;
        private bool isDeleted;

        internal DownloadInfo()
        {
        }

        internal long? TotalBytes
        {
            get
            {
                return totalBytes;
            }
            set
            {
                if (this.SetProperty(ref totalBytes, value))
                {
                    OnPropertyChanged(nameof(DownloadSizeProgressText));
                }
            }
        }
        /// <summary>
        /// Unlike TotalBytes, this raises DownloadSizeProgressText even when the value is
        /// unchanged, because the SetProperty result is not checked.
        /// </summary>
        internal long? DownloadedBytes
        {
            get
            {
                return downloadedBytes;
            }
            set
            {
                this.SetProperty(ref downloadedBytes, value);
                OnPropertyChanged(nameof(DownloadSizeProgressText));
            }
        }

        /// <summary>
        /// Example: folder "Pics" and name "a.jpg" give "Pics/a.jpg" when the separator is '/'.
        /// </summary>
        internal string DestinationPath
        {
            get
            {
                return DestinationFolder + Path.DirectorySeparatorChar + DestinationFileName;
            }
        }
        /// <summary>
        /// Flattens the full path into a single file name, so "Pics/a.jpg" becomes
        /// "Pics,a.jpg.json" and the state file needs no subfolders.
        /// </summary>
        internal string DestinationResumableJSON
        {
            get
            {
                return DestinationPath.Replace(Path.DirectorySeparatorChar, ',') + ".json";
            }
        }

        internal int DownloadProgress
        {
            get
            {
                return downloadProgress;
            }
            set
            {
                // Any real progress change clears StatusText, so DownloadProgressText falls
                // through to the percentage.
                if (this.SetProperty(ref downloadProgress, value))
                {
                    StatusText = string.Empty;
                    OnPropertyChanged(nameof(DownloadSizeProgressText));
                    OnPropertyChanged(nameof(DownloadProgressText));
                }
            }
        }
        internal string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                if (this.SetProperty(ref statusText, value))
                {
                    OnPropertyChanged(nameof(DownloadProgressText));
                }
            }
        }

        /// <summary>
        /// The order of checks matters: a non-blank StatusText wins, then "..." while cancelling or
        /// in any status ordered before InProgress, then "Done!" at 100, otherwise something like
        /// "42%".
        /// </summary>
        internal string DownloadProgressText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StatusText))
                {
                    return StatusText;
                }
                else if (IsCancelling && Status != DownloadStatus.Cancelled && Status < DownloadStatus.Cancelled)
                {
                    return "...";
                }
                else if (IsCancelling && Status == DownloadStatus.Cancelled)
                {
                    return "...";
                }
                else if (Status < DownloadStatus.InProgress)
                {
                    return "...";
                }
                else if (DownloadProgress == 100)
                {
                    return "Done!";
                }
                else
                {
                    return DownloadProgress + "%";
                }
            }
        }

        internal bool IsCancelling
        {
            get
            {
                // This is derived from the token source rather than from Status, so it becomes
                // true as soon as cancellation is requested and false again once Unlock drops the
                // source.
                return CancellationTokenSource?.IsCancellationRequested ?? false;
            }
        }
        internal bool IsCancelled
        {
            get
            {
                return Status == DownloadStatus.Cancelled;
            }
        }
        /// <summary>
        /// IsFaulted is true for any non-null message, including the empty string NotifyFinished
        /// stores, while HasError and HasInformation need a non-empty message and split it by
        /// IsFinished.
        /// </summary>
        internal bool IsFaulted => ErrorMessage != null;
        internal bool HasError
        {
            get
            {
                return !String.IsNullOrEmpty(ErrorMessage) && !IsFinished;
            }
        }
        internal bool HasInformation
        {
            get
            {
                return !String.IsNullOrEmpty(ErrorMessage) && IsFinished;
            }
        }
        /// <summary>
        /// A manual retry is allowed only after a cancellation or a missing file, while
        /// CanAutoRetry also admits faulted records; both exclude finished and invalid ones.
        /// </summary>
        internal bool CanRetry
        {
            get
            {
                return (IsCancelled || IsDeleted) && !IsFinished && !isInvalid;
            }
        }
        internal bool CanAutoRetry
        {
            get
            {
                return (IsCancelled || IsFaulted || IsDeleted) && !IsFinished && !isInvalid;
            }
        }
        internal bool CanCancel
        {
            get
            {
                // CanCancel is not raised by the Status setter, so the Notify methods raise it
                // themselves.
                return !IsCancelled && !IsCancelling && !IsDeleted && !IsFinished && !isInvalid;
            }
        }
        internal bool IsInvalid
        {
            get
            {
                return isInvalid;
            }
            private set
            {
                this.SetProperty(ref isInvalid, value);
            }
        }
        internal bool IsPending
        {
            get
            {
                return !IsCancelled && !IsCancelling && !IsDeleted && !IsFinished;
            }
        }
        internal bool IsFinished
        {
            get
            {
                return Status == DownloadStatus.Finished;
            }
        }
        internal bool IsRestored { get; set; } = false;
        internal DownloadStatus Status
        {
            get
            {
                return status;
            }
            private set
            {
                // Every real status change re-announces the derived properties that read Status,
                // so that bound text and flags refresh together.
                if (this.SetProperty(ref status, value))
                {
                    OnPropertyChanged(nameof(DownloadProgressText));
                    OnPropertyChanged(nameof(IsCancelling));
                    OnPropertyChanged(nameof(IsPending));
                    OnPropertyChanged(nameof(IsFinished));
                    OnPropertyChanged(nameof(CanRetry));
                    OnPropertyChanged(nameof(DownloadSizeProgressText));
                    OnPropertyChanged(nameof(HasError));
                    OnPropertyChanged(nameof(HasInformation));
                }
            }
        }

        /// <summary>
        /// A non-null source is the lock checked by IsLocked, and its token is handed out through
        /// TryGetCancellationToken.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }
        internal bool TryGetCancellationToken(out CancellationToken cancellationToken)
        {
            if (CancellationTokenSource?.Token is { } token)
            {
                cancellationToken = token;
                return true;
            }
            cancellationToken = default;
            return false;
        }
        /// <summary>
        /// A locked download, one already running, is cancelled through its token; an unlocked one
        /// that is still pending is passed to DownloadManager to be marked cancelled; anything else
        /// is ignored.
        /// </summary>
        internal void CancelDownload()
        {
            if (IsLocked)
            {
                NotifyCancelling();
            }
            else if (IsPending)
            {
                DownloadManager.MarkDownloadAsCancelled(this);
            }

        }
        internal bool IsLocked => CancellationTokenSource != null;

        /// <summary>
        /// The finalizer requests cancellation, so a record collected mid-transfer still signals
        /// its token.
        /// </summary>
        ~DownloadInfo() => CancellationTokenSource?.Cancel();
        /// <summary>
        /// Ordering uses only the absolute source URI, so two records for the same file compare
        /// equal whatever their destinations.
        /// </summary>
        public int CompareTo(DownloadInfo other) => Uri.AbsoluteUri.CompareTo(other.Uri.AbsoluteUri);

        internal StatefulLocation LoggedTo { get; set; }
        internal bool IsLoggedToFile => LoggedTo != StatefulLocation.None;

        internal void LogToFile()
        {
            // LoggedTo is set only inside the queued work after saving, so this guard sees a
            // record as logged only once that work has run.
            if (IsLoggedToFile) return;

            OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
            {
                // The save is made from a JSON duplicate, so the image data can be replaced on the
                // copy without touching the live object.
                var copy = FileManager.GetDuplicateOfObjectUsingJSON(this);
                copy.ImageDataItem = ImageDataItemPropagator.DepropagateClone(ImageDataItem, copy.ImageDataItem);
                await SettingsManager.TrySavingJson(copy, AppFolder.DownloadsInfo, DestinationResumableJSON, CompressionAlgorithm.GZipFast);

                LoggedTo = StatefulLocation.ActiveFolder;
            }, 0);
        }
        internal void UnlogFromFile(string errorMessage = null)
        {
            if (!IsLoggedToFile) return;

            OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
			{
				try
				{
                    // The state file is deleted from wherever LoggedTo says it is: the archive
                    // copy under subfolder "d" of the State folder, or the active copy in
                    // DownloadsInfo.
                    switch (LoggedTo)
                    {
                        case StatefulLocation.None: break;
                        case StatefulLocation.ArchiveFolder:
                            await FileManager.DeleteAsync(AppFolder.State, Path.Combine("d", DestinationResumableJSON)).ConfigureAwait(false);
                            break;
                        case StatefulLocation.ActiveFolder:
                            await FileManager.DeleteAsync(AppFolder.DownloadsInfo, DestinationResumableJSON).ConfigureAwait(false);
                            break;
					}

					LoggedTo = StatefulLocation.None;
				}
				catch (Exception)
				{
					// If deletion throws, LoggedTo keeps its value and the given message, when one
					// is passed, becomes ErrorMessage.
					if (errorMessage != null)
						ErrorMessage = errorMessage;
				}

			}, 0);
		}

		internal SimplifiedContentType ContentType
        {
            get
            {
                // Only FullImage is inspected, and video is checked before gif before general
                // media, so a rendition that matches several checks takes the first match.
                if (ImageDataItem?.FullImage?.IsOSCompatibleVideo == true)
                {
                    return SimplifiedContentType.Video;
                }
                else if (ImageDataItem?.FullImage?.IsGif == true)
                {
                    return SimplifiedContentType.Gif;
                }
                else if (ImageDataItem?.FullImage?.IsOSCompatibleMedia == true)
                {
                    return SimplifiedContentType.Image;
                }
                else
                {
                    return SimplifiedContentType.Unknown;
                }
            }
        }
        /// <summary>
        /// Example: MIME type "image/jpeg" at 1920x1080 gives "JPEG (1920x1080)"; with no MIME
        /// type, file "x.webm" gives "WEBM"; with no name or no extension the result is "UNKNOWN".
        /// </summary>
        internal string ContentTypeText
        {
            get
            {
                string type = string.Empty;

                if (ImageDataItem?.FullImage?.MimeType is { } mimeType)
                {
                    if (mimeType.Contains("/", StringComparison.Ordinal))
                    {
                        // Keeps the text after the first slash, which is the subtype.
                        type = mimeType.Split('/', StringSplitOptions.None)[1];
                    }
                    else
                    {
                        type = mimeType;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(ImageDataItem?.FullImage?.FileName))
                {
                    if (Path.HasExtension(ImageDataItem.FullImage.FileName))
                    {
                        type = Path.GetExtension(ImageDataItem?.FullImage?.FileName).Substring(1);
                    }
                    else
                    {
                        type = "Unknown";
                    }
                }
                else
                {
                    type = "Unknown";
                }

                type = type.ToUpper();

                // A null width compares as false, so no size suffix is added.
                if (ImageDataItem?.FullImage?.Width > 0)
                {
                    type += $" ({ImageDataItem?.FullImage?.Width}x{ImageDataItem?.FullImage?.Height})";
                }

                return type;
            }
        }

        internal string DownloadSizeProgressText
        {
            get
            {
                // States without a transfer get fixed captions first; the other states fall
                // through to byte counts.
                switch (Status)
                {
                    case DownloadStatus.Invalid:
                        return "Invalid download";
                    case DownloadStatus.Queued:
                        return "Waiting to start...";
                    case DownloadStatus.Cancelling:
                        return "Cancelling...";
                    case DownloadStatus.Cancelled:
                        return "Cancelled";
                    case DownloadStatus.Starting:
                        return "Starting...";
                    case DownloadStatus.Retrying:
                        return "Waiting to retry...";
                    case DownloadStatus.Paused:
                        return "Paused";
                }
                if (totalBytes is { } totalBytesValue)
                {
                    if (downloadedBytes is { } downloadedBytesValue)
                    {
                        // Equal counts, as after NotifyFinished, show one size instead of
                        // "done/total".
                        if (totalBytesValue == downloadedBytesValue)
                        {
                            return ConversionHelper.ConvertBytesToString(totalBytesValue);
                        }
                        else
                        {
                            return ConversionHelper.ConvertBytesToString(downloadedBytesValue) + "/" + ConversionHelper.ConvertBytesToString(totalBytesValue);
                        }
                    }
                    else
                    {
                        return ConversionHelper.ConvertBytesToString(totalBytesValue);
                    }
                }
                else if (downloadedBytes is { } downloadedBytesValue)
                {
                    // With no known total, the downloaded amount is followed by "/???".
                    return ConversionHelper.ConvertBytesToString(downloadedBytesValue) + "/???";
                }
                else if (IsDeleted)
                {
                    return "Missing file";
                }
                else if (IsDownloaded && !MeasuredFile)
                {
                    MeasuredFile = true;
                    OperationsManager.AddPendingOperation(this, null, MeasureIfDownloadedAsync);
                    return "...";
                }

                return "...";
            }
        }

        internal string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set
            {
                this.SetProperty(ref errorMessage, value);
            }
        }
        internal bool MeasuredFile { get; private set; }

        /// <summary>
        /// Matches the (sender, parameter) callback shape that OperationsManager accepts, and marks
        /// the record as measured even when it is not downloaded.
        /// </summary>
        internal Task MeasureIfDownloadedAsync(object sender, object parameter)
		{
            MeasuredFile = true;
            if (IsDownloaded)
			{
                return ForceMeasureIfDownloadedAsync(); 
            }

            return Task.CompletedTask;
        }

        internal async Task ForceMeasureIfDownloadedAsync()
        {
            MeasuredFile = true;

            // When the file exists, both counters are set to its size so the size text shows a
            // single value; when it is missing, IsDeleted is set, which switches Status to
            // MissingFile.
            bool existsFile = await FileManager.ExistsAsync(AppFolder.BooruNavPictures, DestinationPath);
            if (existsFile)
            {
                long fileSize = await FileManager.GetFileSizeAsync(AppFolder.BooruNavPictures, DestinationPath);
                Marshaller.MarshalTask(() =>
                {
                    long? size = fileSize;
                    DownloadedBytes = size;
                    TotalBytes = size;
                });
            }
            else
            {
                Marshaller.MarshalTask(() =>
                {
                    IsDeleted = true;
                });
            }
        }

        internal bool IsDownloaded
        {
            get
            {
                return Status == DownloadStatus.Finished;
            }
        }
        internal bool IsDeleted
        {
            get
            {
                return isDeleted;
            }
            private set
            {
                // Setting the flag changes the status to MissingFile; clearing it leaves the
                // status as it is.
                if(this.SetProperty(ref isDeleted, value))
                {
                    if (value) Status = DownloadStatus.MissingFile;
                    // StatusText is set to "..." both when the flag is set and when it is cleared.
                    StatusText = "...";
                    OnPropertyChanged(nameof(CanRetry));
                    OnPropertyChanged(nameof(DownloadSizeProgressText));
                }
            }
        }

        /// <summary>
        /// This is called at the start of each attempt; an ErrorMessage left over from an earlier
        /// fault makes the status Retrying instead of Starting.
        /// </summary>
        internal void LockAndNotifyDownloadStarting()
        {
            CancellationTokenSource = new CancellationTokenSource();
            Status = string.IsNullOrEmpty(ErrorMessage) ? DownloadStatus.Starting : DownloadStatus.Retrying;
        }

        internal void NotifyQueued()
        {
            Status = DownloadStatus.Queued;
            // An existing error or information message is left visible instead of being replaced
            // by "...".
            if(!HasError && !HasInformation)
            {
                StatusText = "...";
            }
            // Clearing the flag leaves the status as Queued.
            IsDeleted = false;
            OnPropertyChanged(nameof(CanCancel));
        }
        internal void NotifyStarting()
        {
            Status = DownloadStatus.Starting;
            StatusText = string.Empty;
            DownloadProgress = 0;
        }
        /// <summary>
        /// Status is set first, then the counters; a null percentage shows as 0 and fractions are
        /// truncated, so 42.9 becomes 42.
        /// </summary>
        internal void NotifyInProgress(long? downloadedBytes, long? totalBytes, double? percentage)
        {
            Status = DownloadStatus.InProgress;
            StatusText = string.Empty;
            TotalBytes = totalBytes;
            DownloadedBytes = downloadedBytes;
            DownloadProgress = (int)(percentage ?? 0);
        }
        internal void NotifyCancelling()
        {
            Status = DownloadStatus.Cancelling;
            // Exceptions from Cancel, including the one for a disposed source, are swallowed so
            // that the Cancelling status still stands.
            try
            {
                CancellationTokenSource?.Cancel();
            }
            catch(System.ObjectDisposedException)
            { }
            catch(Exception)
            { }

            OnPropertyChanged(nameof(CanCancel));
        }
        internal void NotifyCancelled()
        {
            Status = DownloadStatus.Cancelled;
            StatusText = "---";
            DownloadProgress = 0;
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanRetry));
        }
        /// <summary>
        /// Status is left unchanged here, so a faulted record is told apart only by its
        /// ErrorMessage and by the "Error!" text.
        /// </summary>
        internal void NotifyFaulted(string errorMessage)
        {
            StatusText = "Error!";
            ErrorMessage = errorMessage;
            DownloadProgress = 0;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(HasInformation));
        }
        internal void NotifyInvalid(string errorMessage)
        {
            Status = DownloadStatus.Invalid;
            // Only NotifyInvalid sets IsInvalid, and nothing in this class clears it, so an
            // invalid record can no longer be retried or cancelled.
            IsInvalid = true;
            StatusText = "---";
            ErrorMessage = errorMessage;
            DownloadProgress = 0;
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanRetry));
        }
        internal void NotifyFinished()
        {
            Status = DownloadStatus.Finished;
            // When no total is known, the downloaded count is used, so both counters end up equal;
            // MeasuredFile is set only when a size is known, otherwise the size text later
            // measures the file on disk.
            if (!TotalBytes.HasValue)
            {
                TotalBytes = DownloadedBytes;
            }
            DownloadedBytes = TotalBytes;
            DownloadProgress = 100;
            ErrorMessage = string.Empty;
            if(DownloadedBytes.HasValue)
            {
                MeasuredFile = true;
            }
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanRetry));
        }
        internal void Unlock()
        {
            // After this, IsLocked and IsCancelling read false, and CancelDownload takes the
            // IsPending branch instead of using the token.
            CancellationTokenSource = null;
        }
    }
}
