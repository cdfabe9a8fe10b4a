using EPiServer.Core;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    /// <summary>
    /// Reads the social tags that SharePoint holds for an item and gives them as CMS categories.
    /// </summary>
    public interface ITagsService
    {
        /// <summary>
        /// Gets the categories named like the tags on the item's URL.
        /// </summary>
        /// <param name="encodedAbsUrl">The item's encoded absolute url.</param>
        /// <returns>The <see cref="CategoryList"/>; empty when the item has no known tags.</returns>
        CategoryList GetTagsForListItem(string encodedAbsUrl);
    }
}
