using System;

namespace DalbeNia.Interfaces.AppInfo
{
    /// <summary>
    /// Describes a <see cref="INetAppInfo"/> instance specialized
    /// in accessing a service via API
    /// </summary>
    interface IServiceAppInfo : INetAppInfo
    {
        /// <summary>
        /// Gets the base Api url for the service
        /// </summary>
        string ApiUrl { get; }
        /// <summary>
        /// Gets the base Api <see cref="Uri"/> for the service
        /// </summary>
        Uri ApiUri { get; }
        /// <summary>
        /// Gets the base site URL for the service
        /// </summary>
        string SiteUrl { get; }
        /// <summary>
        /// Gets the base site <see cref="Uri"/> for the service
        /// </summary>
        Uri SiteUri { get; }
    }

    /// <summary>
    /// Describes the purpose associated with a
    /// JWT
    /// </summary>
    enum JwtTokenKind
    {
        /// <summary>
        /// Elevated is zero, so an unset kind reads as Elevated. The members follow the order of
        /// the tokens passed to SetJwtAuthenticationCredentials.
        /// </summary>
        Elevated,
        App,
        Session
    }
}
