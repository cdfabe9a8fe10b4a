using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using System;
using System.IO;
using EPiServer.Framework.Validator;

namespace EPiServer.ConnectForSharePoint.Providers.Constructions
{
    public abstract class SharePointDataBuilder<T> : ISharePointDataBuilder where T : IContent, new()
    {
        public abstract IContent Build(IContent content, ContentReference contentLink, ContentReference parentLink, IModelWrapper modelWrapper);
        public ContentType RequestedType { get; set; }

        /// <summary>
        /// Claims any requested type assignable to T and records the matching content type for
        /// later use.
        /// </summary>
        public virtual bool HandleType(Type requestedType)
        {
            if (typeof(T).IsAssignableFrom(requestedType))
            {
                RequestedType = ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(requestedType);
                return true;
            }
            return false;
        }

        public virtual SharePointBlob CreateSharePointBlob(MediaData mediaData, IModelWrapper modelWrapper)
        {
            var file = modelWrapper.ListItem.File;
            // Every occurrence of "default" in the container is replaced by "sharepoint", so the
            // blob is created under the SharePoint blob provider; the file name is kept as it is.
            var uriString = String.Format("{0}/{1}", mediaData.BinaryDataContainer.ToString().Replace("default", "sharepoint"), file.Name);
            // The extension is taken from the file name, for example ".docx" for "Plan.docx".
            var sharepointBlob = BlobFactory.Instance.GetProvider(new Uri("epi.fx.blob://sharepoint/")).CreateBlob(new Uri(uriString), new FileInfo(file.Name).Extension) as SharePointBlob;
            sharepointBlob.FileItem = modelWrapper.ListItem;
            sharepointBlob.ContentLink = modelWrapper.ContentLink;
            // Save blob uri for later retrieving (this happens when it gets the blob in the edit mode where sharepointblob file item is null, so it can not get the cached model wrapper from cached dictionary by file item unique key, instead it has to use the blob uri)
            modelWrapper.BlobUri = sharepointBlob.ID;

            return sharepointBlob;
        }
    }
}
