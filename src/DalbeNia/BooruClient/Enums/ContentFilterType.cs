/*
 * Lists the kinds of content filtering, beginning with Indeterminate.
 */
namespace DalbeNia.BooruClient.Enums
{
    internal enum ContentFilterType { Indeterminate, None, Standard, Danbooru }
}
