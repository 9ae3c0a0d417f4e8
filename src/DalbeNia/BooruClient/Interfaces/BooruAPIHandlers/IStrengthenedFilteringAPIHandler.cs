namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates a Booru API handler for a site whose content is filtered to be safe, so the
    /// super safe filter stays on for it whatever the content filter says
    /// </summary>
    internal interface IStrengthenedFilteringAPIHandler
    {
    }
}
