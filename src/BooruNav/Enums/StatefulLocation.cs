/*
 * Names three locations, with None at zero as the default value.
 */
namespace BooruNav.Enums
{
    enum StatefulLocation
    {
        None,
        ActiveFolder,
        ArchiveFolder
    }
}
