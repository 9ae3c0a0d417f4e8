using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates the ability of a BooruClient service to provide
    /// tags suggestions based on a query (string)
    /// </summary>
    interface ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Gets a value indicating whether the current handler can provide tag suggestions
        /// </summary>
        bool CanProvideTagSuggestions { get; }
        
        /// <summary>
        /// Makes an asynchronous request to the API to get tag suggestions based on the
        /// specified text (complete or partial, as the API handles them)
        /// </summary>
        /// <param name="text">The text to get tag suggestions for</param>
        /// <param name="limit">The amount of results to return</param>
        /// <param name="excludeTags">The case-sensitive tags to exclude from the results</param>
        /// <returns>A set of tags that match the provided text, is any are found</returns>
        Task<IEnumerable<DalbeNia.Booru.Models.TagReference>> GetTagSuggestionsFor(string text,
                                                                                               int limit = 3,
                                                                                               IEnumerable<DalbeNia.Booru.Models.TagReference> excludeTags = null);
    }
}
