/*
 * Streams one HTTP response body, chunk by chunk, into either the caller's stream or a
 * MemoryStream created here, and turns every outcome into a DownloadResult rather than an
 * exception. The constructor only stores the client, request, token and optional destination.
 * StartDownload does all the work and raises ProgressChanged after each write. Only the
 * MemoryStream is handed back, rewound, for the caller to own; a caller's destination is never
 * disposed here.
 */
using DalbeNia.Enums;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// Downloads one request's body, into memory or into a destination stream, reporting progress
    /// after every chunk. A 4xx status gives Invalid (retrying will not help), cancellation gives
    /// Cancelled, any other failure gives Error. Disposing it disposes the request.
    /// </summary>
    internal class HttpClientDownloadWithProgress : IDisposable
    {
        /// <param name="percentage">From 0 to 100; null while the total size is unknown.</param>
        internal delegate void ProgressChangedHandler(long? totalBytes, long downloadedBytes, double? percentage);

        internal event ProgressChangedHandler ProgressChanged;

        private readonly HttpClient httpClient;
        private readonly HttpRequestMessage request;
        private readonly CancellationToken cancellationToken;
        private readonly Stream destination;

        internal HttpClientDownloadWithProgress(HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken, Stream destination = null)
        {
            this.httpClient = httpClient;
            this.request = request;
            this.cancellationToken = cancellationToken;
            this.destination = destination;
        }

        /// <summary>
        /// Call once per instance: HttpClient refuses to resend a request message that was already
        /// sent, and that failure would come back as Error.
        /// </summary>
        internal async Task<DownloadResult> StartDownload()
        {
            Stream target = null;
            try
            {
                using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                // A 404 gives Invalid; a 503 gives Error.
                if (!response.IsSuccessStatusCode)
                {
                    int status = (int)response.StatusCode;
                    return new DownloadResult(status >= 400 && status < 500 ? DownloadResultStatus.Invalid : DownloadResultStatus.Error, null)
                    {
                        ErrorMessage = $"The server answered {status} ({response.ReasonPhrase})."
                    };
                }

                // This is null when the server sends no Content-Length, and then every percentage
                // is null.
                long? totalBytes = response.Content.Headers.ContentLength;
                target = destination ?? new MemoryStream();
                using (Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                {
                    byte[] buffer = new byte[81920];
                    long downloadedBytes = 0;
                    int read;
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        downloadedBytes += read;
                        // If totalBytes is null or 0, the comparison is false and the percentage
                        // is null. Example: 40960 of 163840 bytes gives 25.
                        ProgressChanged?.Invoke(totalBytes, downloadedBytes, totalBytes > 0 ? downloadedBytes * 100d / totalBytes : null);
                    }
                }
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);

                // The caller's stream is left positioned at its end.
                if (destination != null)
                    return new DownloadResult(DownloadResultStatus.Success, null);
                // The stream is rewound so the caller reads from the first byte.
                target.Position = 0;
                return new DownloadResult(DownloadResultStatus.Success, target);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a stream created here is disposed; the caller's destination stays open.
                if (destination == null)
                    target?.Dispose();
                return new DownloadResult(DownloadResultStatus.Cancelled, null) { ErrorMessage = "The download was cancelled." };
            }
            catch (Exception e)
            {
                // A cancellation not caused by this token, such as an HttpClient timeout, also
                // ends up here and is reported as Error.
                if (destination == null)
                    target?.Dispose();
                return new DownloadResult(DownloadResultStatus.Error, null) { ErrorMessage = e.Message };
            }
        }

        public void Dispose()
        {
            // The HttpClient and the destination belong to the caller and are left alone.
            request?.Dispose();
        }
    }
}
