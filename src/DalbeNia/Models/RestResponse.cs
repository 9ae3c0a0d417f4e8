using System;
using System.Net;
using System.Net.Http;

namespace DalbeNia.Models
{
    /// <summary>
    /// The outcome of a request to a service: the HTTP status plus the message, error and
    /// action-required code the service sent. Values stay readable after Dispose, which only
    /// releases the underlying HTTP response.
    /// </summary>
    public class RestResponse : IRestResponse, IDisposable
    {
        public HttpStatusCode Status { get; set; }
        public bool IsSuccessStatusCode => (int)Status >= 200 && (int)Status <= 299;
        public string ActionRequiredCode { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }

        internal HttpResponseMessage Response { get; set; }

        public void Dispose()
        {
            Response?.Dispose();
            Response = null;
        }
    }

    public class RestResponse<T> : RestResponse, IRestResponse<T>
    {
        public T Result { get; set; }

        /// <summary>
        /// A new response with no status and no result, for callers that need a value where no
        /// request was made.
        /// </summary>
        public static RestResponse<T> BlankResponse => new RestResponse<T>();
    }

    /// <summary>
    /// A response whose Result was read straight from a JSON body (or, for Stream, is the body).
    /// </summary>
    public class JsonRestResponse<T> : RestResponse<T>
    {
    }
}
