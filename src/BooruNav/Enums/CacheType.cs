/*
 * Lists cache categories, with None at zero as the default.
 */
namespace BooruNav.Enums
{
    enum CacheType
    {
        None,
        Thumbnail,
        MediumImage,
        LargeImage,
        ZoomImage,
        FullImage,
        APIResponse
    }
}
