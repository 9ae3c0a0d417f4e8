/*
 * Plain data shapes for an authorization-request exchange: requests create, check or complete a
 * request, and responses return its id and keys, whether one is waiting, and a token.
 */
using Newtonsoft.Json;

namespace DalbeNia.AuthClient.Models.Responses
{
    class AuthRequestChecked
    {
        public bool FoundWaiting { get; set; }
    }
    class AuthRequestCompleted
    {
        public string Token { get; set; }
    }
    class AuthRequestCreated
    {
        public long RequestId { get; set; }
        public string RequestKey { get; set; }
        public string CheckKey { get; set; }
    }
}
namespace DalbeNia.AuthClient.Models.Requests
{
    class AuthRequestCheck
    {
        public long RequestId { get; set; }
        /// <summary>
        /// Pairs RequestId with CheckKey, the same fields AuthRequestCreated returns; completion
        /// instead pairs it with RequestKey.
        /// </summary>
        public string CheckKey { get; set; }
    }
    class AuthRequestCompletion
    {
        public long RequestId { get; set; }
        public string RequestKey { get; set; }
    }
    class AuthRequestCreation
    {
        public string AppName { get; set; }
        public string RedirectUrl { get; set; }
    }
}
