using Android.Content;

namespace DalbeNia.Interfaces.AppInfo
{
    /// <summary>
    /// Describes a class able to provide information about a
    /// program
    /// </summary>
    interface IAppInfo
    {
        /// <summary>
        /// Gets the application's name
        /// </summary>
        string AppName { get; }
        /// <summary>
        /// Gets the application's version
        /// </summary>
        /// <remarks>
        /// Usually a string written like "1.0.0"
        /// </remarks>
        string AppVersion { get; }
        /// <remarks>
        /// Usually a 3-char string that indicates a platform,
        /// such as "UWP", "WIN", "AND", "IOS", "OSX"
        /// </remarks>
        string AppPlatform { get; }

        /// <summary>
        /// Gets the MD5-computed hash for the Device ID
        /// </summary>
        /// <param name="contentResolver">The <see cref="ContentResolver"/> to be used</param>
        /// <returns>A string containing the Device ID (as MD5)</returns>
        string GetDeviceId(ContentResolver contentResolver);

        /// <summary>
        /// Gets the application's version suffix
        /// </summary>
        string AppVersionSuffix { get; }
    }

    /// <summary>
    /// Contains the operations required to log an accessor into the API
    /// </summary>
    interface IBasicAuthenticatedServiceAppInfo : IAuthenticatedServiceAppInfo
    {
        /// <summary>
        /// Sets the authentications credentials for client authentication using
        /// HTTP's Basic authentication standard
        /// </summary>
        /// <param name="username">The username</param>
        /// <param name="password">The password in plain-text</param>
        void SetBasicAuthenticationCredentials(string username, string password);
    }

    /// <summary>
    /// Designates a class that can change its UserAgent
    /// dynamically to perform the underlying web
    /// operations.
    /// </summary>
    interface IDynamicUserAgentNetAppInfo : INetAppInfo
    {
        /// <summary>
        /// Changes the current UserAgent for that specified in the class.
        /// </summary>
        void UpdateUserAgent();
    }

    /// <summary>
    /// Identifies a service app info (API access) class that
    /// relies on high availability to perform site access
    /// </summary>
    interface IHighAvailabilityServiceAppInfo : IServiceAppInfo
    {
        /// <summary>
        /// Re-validates service endpoints to see wether
        /// the site is by any means still available
        /// </summary>
        /// <returns>Awaitable task</returns>
        System.Threading.Tasks.Task RevalidateEndpoints();
    }

    /// <summary>
    /// The JSON Web Token counterpart of IBasicAuthenticatedServiceAppInfo; both derive from
    /// IAuthenticatedServiceAppInfo. All three tokens are set in one call, in the same order as the
    /// JwtTokenKind members: elevated, app, session. Every parameter is a string, so swapped
    /// arguments still compile; passing them by name keeps each token in its slot.
    /// </summary>
    interface IJwtAuthenticatedServiceAppInfo : IAuthenticatedServiceAppInfo
    {
        /// <summary>
        /// Sets the authentications credentials for client authentication using
        /// JSON Web Tokens
        /// </summary>
        /// <param name="elevatedToken">The Elevated JWT</param>
        /// <param name="appToken">The App JWT</param>
        /// <param name="sessionToken">The Session JWT</param>
        void SetJwtAuthenticationCredentials(string elevatedToken, string appToken, string sessionToken);
    }
}
