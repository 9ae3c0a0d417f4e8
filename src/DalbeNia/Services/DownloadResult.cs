using DalbeNia.Enums;
using System;
using System.IO;

namespace DalbeNia.Services
{
    /// <summary>
    /// The outcome of a download. Disposing it disposes Result.
    /// </summary>
    internal class DownloadResult : IDisposable
    {
        internal DownloadResultStatus Status { get; }
        /// <summary>
        /// The downloaded data, positioned at its start; null when the download went to a
        /// destination stream of the caller's or failed.
        /// </summary>
        internal Stream Result { get; }
        internal string ErrorMessage { get; set; }

        internal DownloadResult(DownloadResultStatus status, Stream result)
        {
            Status = status;
            Result = result;
        }

        public void Dispose()
        {
            Result?.Dispose();
        }
    }
}
