using DalbeNia.Enums;
using System;
using System.Net.Http;

namespace DalbeNia.Interfaces.AppInfo
{
    /// <summary>
    /// A service app info that can attach the signed-in user's credentials to requests.
    /// </summary>
    interface IAuthenticatedServiceAppInfo : IServiceAppInfo
    {
        /// <summary>
        /// Gets the kind of credentials currently set; None while nobody is signed in
        /// </summary>
        AuthenticationType AuthenticationTypeSet { get; }
        /// <summary>
        /// Builds a GET request to <paramref name="uri"/> carrying the token of the given kind
        /// </summary>
        HttpRequestMessage GetAuthenticatedHttpRequestTo(Uri uri, JwtTokenKind tokenKind);
        /// <summary>
        /// Builds a POST request to <paramref name="uri"/> with <paramref name="body"/> as JSON,
        /// carrying the token of the given kind
        /// </summary>
        HttpRequestMessage PostAuthenticatedHttpRequestTo(Uri uri, object body, JwtTokenKind tokenKind);
    }
}
