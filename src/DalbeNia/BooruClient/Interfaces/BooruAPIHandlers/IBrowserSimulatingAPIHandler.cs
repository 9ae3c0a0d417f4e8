using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Indicates that the handler needs something
    /// resembling a browser to operate, as it is
    /// simulating browsing in order to perform the
    /// images download.
    /// </summary>
    interface IBrowserSimulatingAPIHandler : IDataSavingOverridingAPIHandler
    {
        /// <summary>
        /// Gets a BooruClient User-Agent specific for this browser,
        /// so that the website does not think it's a BooruClient
        /// simulating a browser
        /// </summary>
        string FakeUserAgent { get; }

        /// <summary>
        /// Simulates browsing to a specific
        /// URL
        /// </summary>
        /// <param name="uri">a URL representing the browse target</param>
        void SimulateBrowsingTo(Uri uri);
    }
}
