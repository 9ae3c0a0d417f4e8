namespace DalbeNia.Enums
{
    /// <summary>
    /// Identifies the authentication type to be used in a specific
    /// API handler
    /// </summary>
    public enum AuthenticationType
    {
        /// <summary>
        /// The handler does not provide authentication
        /// </summary>
        None,
        /// <summary>
        /// The handler uses classic, Basic authentication with username and password
        /// </summary>
        Basic,
        /// <summary>
        /// The hanlder uses JSON Web Token authentication
        /// </summary>
        JWT
    }
}
