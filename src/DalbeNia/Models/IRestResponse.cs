using System.Net;

namespace DalbeNia.Models
{
    /// <summary>
    /// Non-generic base, so responses with different result types can be handled together when only
    /// status and messages matter.
    /// </summary>
    public interface IRestResponse
    {
        /// <summary>
        /// Gets a value indicating whether the response
        /// status code denotes success
        /// </summary>
        bool IsSuccessStatusCode { get; }
        /// <summary>
        /// Gets the status of the request
        /// </summary>
        HttpStatusCode Status { get; }
        /// <summary>
        /// Gets an action-required code, if any
        /// </summary>
        string ActionRequiredCode { get; }
        /// <summary>
        /// Gets a message to transmit, if any
        /// </summary>
        string Message { get; }
        /// <summary>
        /// Gets a value indicating whether
        /// an error or issue arised
        /// </summary>
        string Error { get; }
    }

    /// <summary>
    /// Adds a typed Result; code holding only an IRestResponse cannot reach it.
    /// </summary>
    public interface IRestResponse<T> : IRestResponse
    {
        /// <summary>
        /// Gets the results of the query, if any
        /// is being transmitted (object of any type,
        /// must be cast on receiving end)
        /// </summary>
        T Result { get; }
    }
}
