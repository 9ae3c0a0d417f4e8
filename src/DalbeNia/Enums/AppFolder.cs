/*
 * Lists application folder kinds, with Private at zero as the default.
 */
namespace DalbeNia.Enums
{
    public enum AppFolder
    {
        Private,
        Settings,
        ErrorLogs,
        State,
        DownloadsInfo,
        Pictures,
        BooruNavPictures
    }
}
