using System;
using System.Net.Http;

namespace DalbeNia.Interfaces.AppInfo
{
    /// <summary>
    /// Describes a program that talks over HTTP: its shared client, its User-Agent and how it
    /// builds plain (unauthenticated) requests.
    /// </summary>
    interface INetAppInfo
    {
        /// <summary>
        /// Gets the client shared by the program's requests
        /// </summary>
        HttpClient HttpClient { get; }
        /// <summary>
        /// Gets the User-Agent the program's requests carry
        /// </summary>
        string UserAgent { get; }
        /// <summary>
        /// Builds a GET request to <paramref name="uri"/> carrying the program's User-Agent
        /// </summary>
        HttpRequestMessage GetHttpRequestTo(Uri uri);
    }
}
