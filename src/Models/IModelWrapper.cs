/*
 * Pairs a content link with its SharePoint list, view, item and blob location, plus a file flag, a
 * mapping URL and a unique key.
 */
using EPiServer.Core;
using System;

namespace EPiServer.ConnectForSharePoint.Models
{
    public interface IModelWrapper
    {
        Uri BlobUri { get; set; }

        ContentReference ContentLink { get; set; }

        bool IsFile { get; }

        SPList List { get; set; }

        SPListView View { get; set; }

        SPListItem ListItem { get; set; }

        String ToMappingUrl();

        String UniqueKey();
    }
}
