/*
 * Lists download states, with Invalid at zero as the default value.
 */
namespace BooruNav.Models
{
    enum DownloadStatus
    {
        Invalid,
        Queued,
        Cancelling,
        Cancelled,
        MissingFile,
        Starting,
        Retrying,
        Paused,
        InProgress,
        Finished
    }
}
