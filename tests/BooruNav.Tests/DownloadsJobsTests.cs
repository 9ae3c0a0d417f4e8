using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using BooruNav.Droid;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Enums;
using DalbeNia.Services;
using Newtonsoft.Json;
using Xunit;
using EmvvmState = DalbeNia.Emvvm.State;

namespace BooruNav.Tests
{
    [Collection(nameof(AppCollection))]
    public class DownloadsJobsTests
    {
        readonly AppFixture app;
        public DownloadsJobsTests(AppFixture app) { this.app = app; }

        string Text(string id, int index) => app.Device.Run(() => ((TextView)app.Device.FindView(id, index)).Text);

        // Opens from the main grid the first post that nothing has downloaded yet and returns its view model.
        async Task<PostViewModel> OpenPostNotDownloaded()
        {
            var device = app.Device;
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
            var position = device.Run(() => app.Grid().Items.ToList().FindIndex(post => !DownloadManager.HadAlreadyBeenQueuedOrDownloaded(post)));
            var thumbnail = device.Run(() => ((ViewGroup)((ViewGroup)device.FindView("rvImageGrid")).GetChildAt(position)).GetChildAt(0));
            app.Run($"tap {thumbnail.Id} {device.FindViews(thumbnail.Id.ToString()).IndexOf(thumbnail)}");
            await app.WaitFor(() => device.TopActivity is PostActivity && EmvvmState.NavigationStack.Last() is PostViewModel post && post.SelectedItem != null);
            return (PostViewModel)EmvvmState.NavigationStack.Last();
        }

        // Download on the post screen queues the post, which is saved under
        // the profile's folder; the Downloads screen lists it as done, and a tap on its row opens
        // the downloaded post in the viewer.
        [Fact]
        public async Task PostDownload_IsSavedAndListed_RowOpensThePost()
        {
            var device = app.Device;
            var post = await OpenPostNotDownloaded();
            var idi = post.SelectedItem;

            // The message goes away when its animation ends, before the launcher's command returns.
            device.Menu("Download");
            Assert.StartsWith("Download queued", post.OperationMessage);
            var screen = app.Run("show");
            Assert.Contains("menu Download \"Download\" (disabled)", screen);
            var download = DownloadManager.DownloadsSummary.Downloads.Single(d => d.ImageDataItem == idi);
            await app.WaitFor(() => download.IsFinished, 30);
            var file = FileManager.GetItemPath(AppFolder.BooruNavPictures, download.DestinationPath);
            Assert.True(new FileInfo(file).Length > 0);
            Assert.Equal(download.TotalBytes, new FileInfo(file).Length);

            app.Run("menu Downloads");
            await app.WaitFor(() => device.TopActivity is DownloadsActivity);
            var row = DownloadManager.DownloadsSummary.Downloads.IndexOf(download);
            Assert.Equal("Done!", Text("tvDownloadProgress", row));

            screen = app.Run($"tap tvContentType {row}");
            await app.WaitFor(() => device.TopActivity is PostActivity && EmvvmState.NavigationStack.Last() is PostViewModel);
            var opened = (PostViewModel)EmvvmState.NavigationStack.Last();
            Assert.Equal(idi.FullImage.Uri, opened.SelectedItem.FullImage.Uri);
            Assert.Equal(DownloadManager.DownloadsSummary.Downloads.Select(d => d.Uri), opened.Items.Select(item => item.FullImage.Uri));
            Assert.Contains("menu Download \"Download\" (disabled)", screen);

            app.Run("back", "back", "back");
            await app.WaitFor(() => device.TopActivity is MainActivity);
        }

        // A queued download is cancelled from its row and queued again with retry; the
        // toolbar's "Cancel all with error" stops what is still to run and leaves finished ones.
        [Fact]
        public async Task Downloads_CancelRetryAndCancelAll()
        {
            var device = app.Device;
            var post = await OpenPostNotDownloaded();
            // The launcher's commands wait until the app is idle, that is until the download is
            // done: these taps do not wait.
            device.Menu("Download");
            device.Menu("Downloads");
            var download = DownloadManager.DownloadsSummary.Downloads.Single(d => d.ImageDataItem == post.SelectedItem);
            Assert.Equal(0, DownloadManager.DownloadsSummary.Downloads.IndexOf(download));
            await app.WaitFor(() => device.TopActivity is DownloadsActivity && device.FindViews("ivCancelDownload").Count > 0);
            device.Tap("ivCancelDownload");
            await app.WaitFor(() => download.IsCancelled, 15);
            Assert.Equal("---", Text("tvDownloadProgress", 0));
            Assert.True(download.CanRetry);

            var finished = DownloadManager.DownloadsSummary.Downloads.Where(d => d.IsFinished).ToList();
            device.Tap("ivRetryDownload");
            Assert.False(download.IsCancelled);
            device.Menu("action_cancel_all_with_error");
            await app.WaitFor(() => download.IsCancelled, 15);
            Assert.All(finished, d => Assert.True(d.IsFinished));

            app.Run("tap ivRetryDownload");
            await app.WaitFor(() => download.IsFinished, 30);
            Assert.Equal("Done!", Text("tvDownloadProgress", 0));

            app.Run("back", "back");
            await app.WaitFor(() => device.TopActivity is MainActivity);
        }

        // A download cancelled before it started stays cancelled when the queue reaches it.
        [Fact]
        public async Task Download_CancelledWhileQueued_StaysCancelled()
        {
            var device = app.Device;
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
            var idi = device.Run(() => app.Grid().Items.First(post => !DownloadManager.HadAlreadyBeenQueuedOrDownloaded(post)));
            // With no downloads folder, the queue starts nothing.
            var canSave = typeof(FileManager).GetProperty(nameof(FileManager.CanSaveDownloads), BindingFlags.NonPublic | BindingFlags.Static);
            canSave.SetValue(null, false);
            DownloadInfo download;
            try
            {
                Assert.True(DownloadManager.AddNewDownload(State.SettingsSet.LocalSettings.SelectedBooruProfileItem, idi));
                download = DownloadManager.DownloadsSummary.Downloads.Single(d => d.ImageDataItem == idi);
                download.CancelDownload();
                Assert.True(download.IsCancelled);
            }
            finally
            {
                canSave.SetValue(null, true);
            }
            // The queue holds it no more: it left when cancelled, or the queue has reached it.
            var pending = (System.Collections.Generic.List<DownloadInfo>)typeof(DownloadManager).GetProperty("pendingDownloads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            await app.WaitFor(() => { lock (pending) return !pending.Contains(download); });
            Assert.True(download.IsCancelled, download.Status.ToString());
            Assert.True(download.CanRetry);
        }

        // A source that answers 4xx gives an invalid download with its error on the row; it is
        // not queued again, and "Cancel all with error" drops it.
        [Fact]
        public async Task Download_SourceNotFound_IsInvalidWithErrorShown()
        {
            var device = app.Device;
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
            var idi = device.Run(() => JsonConvert.DeserializeObject<ImageDataItem>(JsonConvert.SerializeObject(app.Grid().Items[0])));
            idi.FullImage.Uri = new Uri(idi.FullImage.Uri, "/img/999999/full_999999.png");
            Assert.True(DownloadManager.AddNewDownload(State.SettingsSet.LocalSettings.SelectedBooruProfileItem, idi));
            var download = DownloadManager.DownloadsSummary.Downloads.Single(d => d.ImageDataItem == idi);
            await app.WaitFor(() => download.Status == DownloadStatus.Invalid, 30);
            Assert.True(download.HasError);
            Assert.False(download.CanRetry || download.CanCancel);

            app.Run("menu action_downloads");
            await app.WaitFor(() => device.TopActivity is DownloadsActivity);
            var screen = app.Run("tap ivDownloadStatusError");
            Assert.DoesNotContain("ivCancelDownload", screen);
            Assert.Contains("toast: An error ocurred during download: The server answered 404", screen);

            // "Cancel all with error" clears it for good: no retry, and its record is removed.
            app.Run("menu action_cancel_all_with_error");
            Assert.True(download.IsCancelled);
            Assert.False(download.CanRetry);
            await app.WaitFor(() => !File.Exists(FileManager.GetItemPath(AppFolder.DownloadsInfo, download.DestinationResumableJSON)));

            app.Run("back");
            await app.WaitFor(() => device.TopActivity is MainActivity);
        }

        // A download saved before the app stopped is found again, queued, saved to its file, and
        // its record is removed once it is done.
        [Fact]
        public async Task FindPendingDownloads_ResumesASavedDownload()
        {
            var device = app.Device;
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0 && DownloadManager.IsInitialized);
            var idi = device.Run(() => app.Grid().Items.First(post => !DownloadManager.HadAlreadyBeenQueuedOrDownloaded(post)));
            var profile = State.SettingsSet.LocalSettings.SelectedBooruProfileItem;
            var saved = new DownloadInfo { ImageDataItem = idi, BooruProfileID = profile.ID, BooruProfileUUID = profile.UUID, DestinationFolder = "Resumed", DestinationFileName = "post.png" };
            saved.LogToFile();
            await app.WaitFor(() => File.Exists(FileManager.GetItemPath(AppFolder.DownloadsInfo, saved.DestinationResumableJSON)));

            await DownloadManager.FindPendingDownloads(false);
            await app.WaitFor(() => { lock (DownloadManager.DownloadsSummary.Downloads) return DownloadManager.DownloadsSummary.Downloads.Any(d => d.Uri == idi.FullImage.Uri && d.IsFinished); }, 30);
            Assert.True(File.Exists(FileManager.GetItemPath(AppFolder.BooruNavPictures, saved.DestinationPath)));
            await app.WaitFor(() => !File.Exists(FileManager.GetItemPath(AppFolder.DownloadsInfo, saved.DestinationResumableJSON)));
        }

        // A saved record that has no post cannot be resumed: looking for pending downloads
        // deletes it from the downloads' records.
        [Fact]
        public async Task FindPendingDownloads_DeletesRecordsThatCannotResume()
        {
            await app.WaitFor(() => DownloadManager.IsInitialized);
            const string name = "Test,unresumable.png.json";
            await SettingsManager.TrySavingJson(new DownloadInfo { DestinationFolder = "Test", DestinationFileName = "unresumable.png" }, AppFolder.DownloadsInfo, name, CompressionAlgorithm.GZipFast);
            Assert.True(await FileManager.ExistsAsync(AppFolder.DownloadsInfo, name));

            await DownloadManager.FindPendingDownloads(false);
            Assert.False(await FileManager.ExistsAsync(AppFolder.DownloadsInfo, name));
        }
    }
}
