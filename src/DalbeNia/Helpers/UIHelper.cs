using Android.Content;
using Android.Views;

namespace DalbeNia.Helpers
{
    internal static class UIHelper
    {
        /// <summary>
        /// An empty view that takes no space, for adapters that have nothing to show.
        /// </summary>
        internal static View GetBlankView(Context context) => new View(context) { Visibility = ViewStates.Gone };
    }
}
