/*
 * Builds an SPListItem from the REST JSON list item, parsing its GUID and deriving file and folder
 * endpoint URLs from the item's metadata uri; File and Folder themselves are not set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonListItem;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPListItemMapper : IMapper<D, SPListItem>
    {
        public SPListItem Map(D source)
        {
            return new SPListItem()
            {
                Created = source.Created,
                FileSystemObjectType = source.FileSystemObjectType,
                GUID = System.Guid.Parse(source.GUID),
                Id = source.Id,
                Modified = source.Modified,
                Title = source.Title,
                FileUrl = string.Concat(source.__metadata.uri, "/File"),
                FolderUrl = string.Concat(source.__metadata.uri, "/Folder"),
                EncodedAbsUrl = source.EncodedAbsUrl,
                VideoSetShowEmbedLink = source.VideoSetShowEmbedLink,
                VideoSetShowDownloadLink = source.VideoSetShowDownloadLink
            };
        }

        public IEnumerable<SPListItem> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
