using BooruNav.Models.Settings;
using DalbeNia.Enums;
using DalbeNia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BooruNav.Tests
{
    // Web and downloads against a listener on 127.0.0.1.
    public class ServicesTests
    {
        // Answers one bodiless request on 127.0.0.1 with the given status and body, then closes.
        internal static Uri ServeOnce(int status, byte[] body)
        {
            // Port 0 lets the system choose a free port, so tests that run together get different
            // listeners; the chosen port is read back from LocalEndpoint for the returned URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The task is not awaited, so the URL is returned before any client connects, and the
            // reply is written once one does.
            _ = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                // Stopping the listener after the first accept means a single connection is
                // served; any later connection to the URL is refused.
                listener.Stop();
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Reads header lines up to the blank line that ends them; a request body would be
                // left unread.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // Content-Length equals the body size, so the client knows where the body ends
                // even though the connection then closes.
                byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head);
                await stream.WriteAsync(body);
            });
            return new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api");
        }

        private class Stamp { public long? SettingsId { get; set; } }

        [Fact]
        public async Task BackendErrorStatus_KeepsEnvelopeCodeAndResult()
        {
            // A 409 reply still carries the JSON envelope, and the test expects result, error and
            // actionRequiredCode all to be read from it despite the failure status.
            Uri uri = ServeOnce(409, Encoding.UTF8.GetBytes("{\"result\":{\"SettingsId\":7},\"error\":\"newer on server\",\"actionRequiredCode\":\"UT\"}"));
            using var client = new HttpClient();

            using var response = await Web.ResolveRequestAsRestResponse<Stamp>(client, new HttpRequestMessage(HttpMethod.Post, uri));

            Assert.Equal(HttpStatusCode.Conflict, response.Status);
            Assert.False(response.IsSuccessStatusCode);
            Assert.Equal("UT", response.ActionRequiredCode);
            Assert.Equal("newer on server", response.Error);
            Assert.Equal(7, response.Result.SettingsId);
        }

        [Fact]
        public async Task BackendBareArray_IsTheResult()
        {
            // A top-level array with no envelope around it becomes the Result as a whole.
            Uri uri = ServeOnce(200, Encoding.UTF8.GetBytes("[{\"SettingsId\":3}]"));
            using var client = new HttpClient();

            using var response = await Web.ResolveRequestAsRestResponse<Stamp[]>(client, new HttpRequestMessage(HttpMethod.Get, uri));

            Assert.Equal(3, response.Result.Single().SettingsId);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task BooruErrorStatus_IsReturnedOnlyWhenIntercepted(bool intercept)
        {
            Uri uri = ServeOnce(410, Encoding.UTF8.GetBytes("gone"));
            using var client = new HttpClient();

            // The interceptor returns true only when intercept is set and the status is 410; then
            // the raw body "gone" comes back as Error, and otherwise the call throws
            // HttpRequestException.
            var call = Web.GetRestResponseFromJson<int[]>(client, new HttpRequestMessage(HttpMethod.Get, uri),
                (message, restResponse) => Task.FromResult(intercept && restResponse.Status == HttpStatusCode.Gone));

            if (intercept)
                Assert.Equal("gone", (await call).Error);
            else
                await Assert.ThrowsAsync<HttpRequestException>(() => call);
        }

        [Fact]
        public async Task Download_ReportsProgressUpToTheWholeBody()
        {
            // 300,000 bytes, with (byte)i wrapping every 256 values, is large enough that more
            // than one progress report is expected.
            byte[] body = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
            Uri uri = ServeOnce(200, body);
            using var client = new HttpClient();
            var reports = new List<(long? Total, long Downloaded, double? Percentage)>();

            using var download = new HttpClientDownloadWithProgress(client, new HttpRequestMessage(HttpMethod.Get, uri), CancellationToken.None);
            download.ProgressChanged += (total, downloaded, percentage) => reports.Add((total, downloaded, percentage));
            using DownloadResult result = await download.StartDownload();

            Assert.Equal(DownloadResultStatus.Success, result.Status);
            Assert.Equal(body, ((MemoryStream)result.Result).ToArray());
            // The final report must be (300000, 300000, 100): a known total, every byte counted,
            // and a full percentage.
            Assert.Equal((body.Length, body.Length, 100d), reports.Last());
            Assert.True(reports.Count > 1);
        }
    }

    // These change process-wide state (the stand-in device whose data folder FileManager uses),
    // so they run apart from other tests.
    [CollectionDefinition(nameof(ServicesAloneTests), DisableParallelization = true)]
    public class ServicesAloneCollection { }

    [Android.App.Activity(MainLauncher = true)]
    public class BlankLauncherActivity : Android.App.Activity { }

    [Collection(nameof(ServicesAloneTests))]
    public class ServicesAloneTests
    {
        [Fact]
        public async Task Settings_SurviveSaveAndLoad()
        {
            // A GUID-named folder means each run starts with no settings file.
            string dataFolder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid());
            try
            {
                using (AndroidStandIn.Device.Start(typeof(BlankLauncherActivity).Assembly, dataFolder))
                {
                    await FileManager.Preinitialize();

                    SettingsSet first = await SettingsManager.LoadSettings();
                    first.CloudSettings.LatestNewsRead = 7;
                    first.DeviceSettings.UseTagsHistory = false;
                    await SettingsManager.SaveSettings(first);
                    SettingsSet loaded = await SettingsManager.LoadSettings();

                    // A load from an empty folder yields the default Safebooru profile, and that
                    // profile must still be selected after a save and a reload.
                    Assert.True(SettingsManager.IsDefaultSafebooru(loaded.LocalSettings.SelectedBooruProfileItem));
                    Assert.Equal(7, loaded.CloudSettings.LatestNewsRead);
                    Assert.False(loaded.DeviceSettings.UseTagsHistory);

                    // A write cut short leaves only the backup of the last complete file.
                    string file = FileManager.GetItemPath(AppFolder.Settings, "settings");
                    // Moving the file to .bak leaves the state of an interrupted write, and the
                    // load must still recover 7 from the backup.
                    File.Move(file, file + ".bak");
                    Assert.Equal(7, (await SettingsManager.LoadSettings()).CloudSettings.LatestNewsRead);
                }
            }
            finally
            {
                // Runs even when an assertion fails, after the using block has already disposed
                // the device.
                Directory.Delete(dataFolder, true);
            }
        }
    }
}
