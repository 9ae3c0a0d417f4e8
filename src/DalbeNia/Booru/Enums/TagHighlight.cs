/*
 * Lists tag highlight kinds, with History at zero as the default.
 */
namespace DalbeNia.Booru.Enums
{
    public enum TagHighlight
    {
        History,
        Favorite,
        Suggestion,
        OptimalSuggestion,
        Separator
    }
}
