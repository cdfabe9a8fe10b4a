/*
 * Builds image content by attaching a SharePoint blob as its thumbnail, using the blob creation
 * shared from the generic base builder.
 */
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Validator;

namespace EPiServer.ConnectForSharePoint.Providers.Constructions
{
    [ServiceConfiguration(typeof(ISharePointDataBuilder))]
    public class SharePointImageBuilder : SharePointDataBuilder<ImageData>
    {
        public override IContent Build(IContent content, ContentReference contentLink, ContentReference parentLink, IModelWrapper modelWrapper)
        {
            content.ThrowIfNull("content");
            modelWrapper.ThrowIfNull("modelWrapper");
            // The list item is required because the blob is created from its File, and the blob
            // keeps the item for reading.
            modelWrapper.ListItem.ThrowIfNull("ListItem");

            var mediaData = content as MediaData;
            // Content that is not media is returned unchanged, with no blob created.
            if (mediaData == null)
                return content;

            var sharepointBlob = CreateSharePointBlob(mediaData, modelWrapper);
            // The thumbnail flag is passed to the file stream service when the blob is read.
            sharepointBlob.IsThumbnail = true;
            mediaData.Thumbnail = sharepointBlob;
            return content;
        }

        protected static readonly BlobFactory BlobFactory = ServiceLocator.Current.GetInstance<BlobFactory>();
    }
}
