/*
 * Result of resolving one service address. It counts as successful only when the code is Ok, the
 * one case where ServicesUrls fills Url.
 */
namespace BooruNav.Models.ApiService
{
    class ServiceStatus
    {
        internal bool IsSuccessful { get { return ServiceStatusCode == ServiceStatusCode.Ok; } }
        internal ServiceStatusCode ServiceStatusCode { get; set; }
        internal string Url { get; set; }
    }
}
