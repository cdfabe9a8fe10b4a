/*
 * Turns the REST JSON folder shape D into an SPFolder, copying name, item count, URL and
 * timestamps, and returning null when the source or its ServerRelativeUrl is missing.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonFolder;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPFolderMapper : IMapper<D, SPFolder>
    {
        public SPFolder Map(D source)
        {
            // Because of this null, MapList can yield null entries, and a caller that tests Folder
            // for null sees no folder.
            if (source == null || string.IsNullOrEmpty(source.ServerRelativeUrl))
                return null;

            var folder = new SPFolder()
            {
                Name = source.Name,
                ItemCount = source.ItemCount,
                ServerRelativeUrl = source.ServerRelativeUrl,
                TimeCreated = source.TimeCreated,
                TimeLastModified = source.TimeLastModified,
            };

            return folder;
        }

        public IEnumerable<SPFolder> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
