/*
 * Fills media content from a SharePoint list item's file: name, category reset, timestamps,
 * modifier, published status, route segment and a SharePoint blob as binary data. An item without
 * a file leaves the content untouched. Content that is not media gets the metadata but no blob.
 */
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Validator;
using System;

namespace EPiServer.ConnectForSharePoint.Providers.Constructions
{
    [ServiceConfiguration(typeof(ISharePointDataBuilder))]
    public class SharePointMediaBuilder : SharePointDataBuilder<MediaData>
    {
        public override IContent Build(IContent content, ContentReference contentLink, ContentReference parentLink, IModelWrapper modelWrapper)
        {
            content.ThrowIfNull("content");
            modelWrapper.ThrowIfNull("modelWrapper");
            modelWrapper.ListItem.ThrowIfNull("ListItem");
            // A list item with no file, such as a folder, returns the content before any field is
            // set.
            if (modelWrapper.ListItem.File == null)
                return content;

            var file = modelWrapper.ListItem.File;

            content.Name = file.Name;

            // clear categories for SharePoint media data
            var onCategories = content as ICategorizable;
            // Categories are left null so they can be filled later from SharePoint tags, when the
            // content store finds them null.
            if (onCategories != null)
                onCategories.Category = null;

            // Media data is Basic content
            var basicContent = content as BasicContent;
            if (basicContent != null)
            {
                basicContent.Created = file.TimeCreated;
                basicContent.Changed = basicContent.Saved = file.TimeLastModified;
                // An unknown modifier gives an empty ChangedBy rather than null.
                basicContent.ChangedBy = file.ModifiedBy != null ? file.ModifiedBy.Title : String.Empty;
            }

            // Media data is versionable
            var versionable = content as IVersionable;
            if (versionable != null)
            {
                // The content is marked published from the file's last modification time, so it
                // passes the published-status check used when indexing.
                versionable.Status = VersionStatus.Published;
                versionable.StartPublish = file.TimeLastModified;
            }

            var mediaData = content as MediaData;
            if (mediaData == null)
                return content;

            // Creating the blob also records the blob URI on the wrapper, which lets the blob find
            // its item again when it is read without one.
            var sharepointBlob = CreateSharePointBlob(mediaData, modelWrapper);
            mediaData.BinaryData = sharepointBlob;

            var routeSegment = content.Name;
            // The route segment comes from the file name with URL special characters removed.
            mediaData.RouteSegment = WebHelper.StripUrlSpecialCharacters(routeSegment);

            return content;
        }
    }
}
