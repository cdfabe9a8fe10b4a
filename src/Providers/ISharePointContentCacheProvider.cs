/*
 * Builds and rebuilds cached mappings of SharePoint media lists into file and folder wrappers, and
 * removes single files from that cache.
 */
using EPiServer.Core;
using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Models;
namespace EPiServer.ConnectForSharePoint.Providers
{
    public interface ISharePointContentCacheProvider
    {
        void BuildMapping(ContentReference parentLink);

        void RebuildMapping();

        IEnumerable<SPList> LatestMediaLists { get; }

        IEnumerable<SPList> CachedMediaLists { get; }

        /// <summary>
        /// The provider reads each key as the string of a parent content link.
        /// </summary>
        Dictionary<string, List<IModelWrapper>> Files { get; }

        Dictionary<string, List<IModelWrapper>> Folders { get; }

        void RemoveFileFromCache(ContentReference contentLink, string serverRelativeUrl);
    }
}
