/*
 * Applies SharePoint change messages to the CMS. Documents become media items, custom list items
 * become SharePointBlockData blocks, and folders become content folders. Each method fetches its
 * repositories from the service locator when it runs. It then finds the CMS parent either from the
 * item's entry point id or from the FolderData mapping, which links a SharePoint folder GUID to a
 * CMS folder id. Adds store the SharePoint GUID and last-modified time on the new content, and
 * updates compare against those stored values so that unchanged items are skipped. Folder add,
 * update and delete keep the FolderData mapping in step with the CMS folders, so later items can
 * still find their parent.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Logging;
using EPiServer.Security;

namespace EPiServer.ConnectForSharePoint.Messaging
{
    public class SharePointProcessor : ISharePointProcessor
    {
        /// <summary>
        /// Source of the content repository, type repository, media resolver and blob factory,
        /// which each method fetches at call time instead of holding them in fields.
        /// </summary>
        IServiceLocator _serviceLocator = null;
        IContentProviderHelper _contentProviderHelper;
        IFileStreamService _fileStreamService;
        IListsViewsService _listViewsService;
        ISharePointProcessorHelper _helper;

        ILogger _logger;

        /// <summary>
        /// Takes the file and list services from the global locator, but builds the content
        /// provider helper and processor helper directly.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public SharePointProcessor()
        {
            this._serviceLocator = ServiceLocator.Current;
            this._contentProviderHelper = new ContentProviderHelper();
            this._fileStreamService = _serviceLocator.GetInstance<IFileStreamService>();
            this._listViewsService = _serviceLocator.GetInstance<IListsViewsService>();
            this._helper = new SharePointProcessorHelper();

            this._logger = LogManager.GetLogger();
        }

        /// <summary>
        /// The helper and logger come from the given locator, not from the parameters.
        /// </summary>
        internal SharePointProcessor(IServiceLocator serviceLocator, IContentProviderHelper contentProviderHelper,
            IFileStreamService fileStreamService, IListsViewsService listViewsService, IAccessRightsHelper accessRightsHelper)
        {
            this._serviceLocator = serviceLocator;
            this._helper = _serviceLocator.GetInstance<ISharePointProcessorHelper>();
            this._contentProviderHelper = contentProviderHelper;
            this._fileStreamService = fileStreamService;
            this._listViewsService = listViewsService;
            this._logger = _serviceLocator.GetInstance<ILogger>();
        }

        /// <summary>
        /// Adds media from SharePoint document location to CMS
        /// </summary>
        /// <param name="item">SPListItem is List item with file inforamation</param>
        public void AddDocument(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            var blockRepo = _serviceLocator.GetInstance<IContentTypeRepository>();
            var blockCreationRepo = _serviceLocator.GetInstance<ContentMediaResolver>();
            var blobFactory = _serviceLocator.GetInstance<EPiServer.Framework.Blobs.BlobFactory>();

            var name = item.File.Name;
            _logger.Debug("- Adding doc : " + name);
            // Generic media is the fallback when the resolver's type is neither image nor video.
            var type = typeof(SharepointGenericMedia);

            // The resolver maps the file extension to a media type. When it returns null,
            // IsAssignableFrom is false for both checks and the generic type stays. Example: a
            // resolved type deriving from ImageData selects SharepointImageFile.
            var item2MediaExtension = blockCreationRepo.GetFirstMatching(Path.GetExtension(name));

            if (typeof(ImageData).IsAssignableFrom(item2MediaExtension))
            {
                type = typeof(SharepointImageFile);
            }
            else if (typeof(VideoData).IsAssignableFrom(item2MediaExtension))
            {
                type = typeof(SharepointVideoFile);
            }

            // The loaded content type's ID tells GetDefault which type to create.
            var block = blockRepo.Load(type);
            ContentReference parentFolderRef;
            // An entry point id other than -1 places the item directly under that CMS content.
            // Otherwise the parent comes from the FolderData mapping stored when its SharePoint
            // folder was added.
            if (item.entryPointId != -1)
            {
                parentFolderRef = new ContentReference(item.entryPointId);
            }
            else
            {
                var folderFinder = new FolderData();
                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                parentFolderRef = new ContentReference(parentFolder.RefId);
            }

            // A non-null result means media for this SharePoint GUID already sits in the parent,
            // so a repeated add message does nothing.
            var refId = _contentProviderHelper.FindMediaInFolder(item.GUID, parentFolderRef);
            if (refId == null)
            {
                var newGenericContent = repo.GetDefault<MediaData>(parentFolderRef, block.ID);
                newGenericContent.Name = name;
                newGenericContent.Created = item.File.TimeCreated;

                // Stores the GUID and last-modified time that UpdateDocument later compares to
                // decide whether the file changed.
                if (newGenericContent is ISharePointItem)
                {
                    var newGeneric = newGenericContent as ISharePointItem;
                    newGeneric.SharePointGUID = item.GUID.ToString();
                    newGeneric.SharePointTimeLastModified = item.File.TimeLastModified;
                }

                Stream fileStream;
                Framework.Blobs.Blob blob;

                // If fetching the stream or writing the blob throws, the error is logged and the
                // save below still runs.
                try
                {
                    fileStream = _helper.GetDocumentStream(item);
                    blob = blobFactory.CreateBlob(newGenericContent.BinaryDataContainer, Path.GetExtension(name));
                    blob.Write(fileStream);
                    newGenericContent.BinaryData = blob;
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to create blog", ex);
                }

                try
                {
                    // Publishes at once. A failed save is logged and not rethrown, so the calling
                    // worker carries on.
                    repo.Save(newGenericContent, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to save to cms", ex);
                }
            }
        }

        /// <summary>
        /// Creates a CMS folder for a SharePoint folder and records the mapping that lets the
        /// folder's children find it.
        /// </summary>
        public void AddFolder(SPListItem item)
        {
            ContentReference parentFolderRef;
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            if (item.entryPointId != -1)
            {
                parentFolderRef = new ContentReference(item.entryPointId);
            }
            else
            {
                var folderFinder = new FolderData();
                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                // RefId -1 means the parent has no stored mapping, so there is no parent.
                parentFolderRef = parentFolder.RefId != -1 ? new ContentReference(parentFolder.RefId) : null;
            }

            // Without a parent reference nothing is created and only an error is logged.
            if (parentFolderRef != null)
            {

                var newContentFolder = repo.GetDefault<EPiServer.Core.ContentFolder>(parentFolderRef);
                newContentFolder.Name = item.Folder.Name;
                newContentFolder.ParentLink = parentFolderRef;
                _logger.Debug("- Adding folder : " + item.Folder.Name);
                // The save must come first, because its returned reference supplies the CMS id
                // that the mapping stores.
                var foldRef = repo.Save(newContentFolder, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                // The mapping ties the new CMS id to the SharePoint GUID and times; a child's
                // GetFolder lookup by parent GUID finds it.
                var newFolder = new FolderData(foldRef.ID, item.GUID, item.Created, item.Modified);
                newFolder.Save();
            }
            else
            {
                _logger.Error("Parent folder " + item.ParentFolderName + " was not found. " + item.Folder.Name + " cannot be added. ");
            }
        }


        /// <summary>
        /// Renames a mapped folder, moves it when its SharePoint parent maps to a different CMS
        /// folder, republishes it and refreshes the stored modified time. A folder with no mapping
        /// (RefId -1) is left untouched.
        /// </summary>
        public void UpdateFolder(SPListItem item)
        {
            var folderFinder = new FolderData();
            var frd = folderFinder.GetFolder(item.GUID);
            if (frd.RefId != -1)
            {
                var repo = _serviceLocator.GetInstance<IContentRepository>();

                // Loaded content is read-only, so the rename is made on a writable clone.
                var f = repo.Get<EPiServer.Core.ContentFolder>(new ContentReference(frd.RefId)).CreateWritableClone();
                f.Name = item.Folder.Name;
                _logger.Debug("- Updating folder : " + item.Folder.Name);

                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                // If the new parent has no mapping, the folder stays where it is and is only
                // renamed.
                if (parentFolder.RefId != -1)
                {
                    if (f.ParentLink.ID != parentFolder.RefId)
                    {
                        repo.Move(f.ContentLink, new ContentReference(parentFolder.RefId));
                    }
                }
                repo.Save(f, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                frd.Modified = item.Modified;
                frd.Save();
            }
        }

        /// <summary>
        /// Deletes a mapped folder from the bottom up. Each child folder's subtree is cleared
        /// first, then the child and its mapping, and finally the folder itself and its mapping.
        /// </summary>
        public void DeleteFolder(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();

            var folderFinder = new FolderData();
            var frd = folderFinder.GetFolder(item.GUID);
            if (frd.RefId != -1)
            {
                var folderRef = new ContentReference(frd.RefId);
                var childFolders = repo.GetChildren<ContentFolder>(folderRef);
                foreach (var childFolder in childFolders)
                {
                    DeleteSubFolders(repo, childFolder);

                    repo.Delete(childFolder.ContentLink, true);
                    // This GetFolder overload looks up the mapping by CMS id, so the child's row
                    // goes after its content.
                    FolderData.Delete(folderFinder.GetFolder(childFolder.ContentLink.ID));
                }

                _logger.Debug("- Deleting folder : " + item.Folder.Name);
                repo.Delete(new ContentReference(frd.RefId), true);
                FolderData.Delete(frd);
            }
            else if (item.ContentLink != null)
            {
                // A folder a user added in the CMS has no mapping; the message names it by its link.
                _logger.Debug("- Deleting user added folder : " + item.Folder.Name);
                repo.Delete(item.ContentLink, true);
            }
        }

        /// <summary>
        /// Recurses before deleting, so the deepest folders go before their parents. Each delete
        /// sits in an empty catch, so one failing item does not stop its siblings. The folder
        /// mapping is removed whether or not the CMS delete succeeded.
        /// </summary>
        internal void DeleteSubFolders(IContentRepository repo, ContentFolder folder)
        {
            var childFolders = repo.GetChildren<ContentFolder>(folder.ContentLink);
            foreach (var childFolder in childFolders)
            {
                DeleteSubFolders(repo, childFolder);

                var content = repo.GetChildren<MediaData>(folder.ContentLink);
                foreach (var cont in content)
                {
                    try
                    {
                        repo.Delete(cont.ContentLink, true);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    repo.Delete(childFolder.ContentLink, true, AccessLevel.Delete);
                }
                catch
                {
                }

                var folderFinder = new FolderData();
                FolderData.Delete(folderFinder.GetFolder(childFolder.ContentLink.ID));
            }
        }

        /// <summary>
        /// Updates media from SharePoint document location to CMS
        /// </summary>
        /// <param name="item">SPListItem is List item with file inforamation</param>
        public void UpdateDocument(SPListItem item)
        {
            // Mirrors AddDocument's parent lookup, but changes only existing content named by the
            // item's content link.
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            var blockRepo = _serviceLocator.GetInstance<IContentTypeRepository>();
            var blockCreationRepo = _serviceLocator.GetInstance<ContentMediaResolver>();
            var blobFactory = _serviceLocator.GetInstance<EPiServer.Framework.Blobs.BlobFactory>();

            var name = item.File.Name;

            // The content type is taken from the extension resolver, generic media when no type
            // matches the extension.
            var type = blockCreationRepo.GetFirstMatching(Path.GetExtension(name)) ?? typeof(SharepointGenericMedia);

            var block = blockRepo.Load(type);

            ContentReference parentFolderRef;
            if (item.entryPointId != -1)
            {
                parentFolderRef = new ContentReference(item.entryPointId);
            }
            else
            {
                var folderFinder = new FolderData();
                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                parentFolderRef = new ContentReference(parentFolder.RefId);
            }

            // Without a content link there is no CMS item to update, and nothing happens.
            if (item.ContentLink != null)
            {
                var newMedia = repo.Get<MediaData>(item.ContentLink).CreateWritableClone() as MediaData;
                // The move happens before the change check, so a relocated file is moved even when
                // its content is unchanged.
                if (newMedia.ParentLink.ID != parentFolderRef.ID)
                {
                    repo.Move(newMedia.ContentLink, parentFolderRef);
                }
                if (newMedia is ISharePointItem)
                {
                    var newGeneric = newMedia as ISharePointItem;

                    // Any difference in last-modified time, earlier or later, triggers a rewrite.
                    // Example: a stored time of 10:00 against 10:05 from SharePoint rewrites the
                    // name, times and blob, while equal times only log that there is nothing to
                    // update.
                    if (item.File.TimeLastModified.CompareTo(newGeneric.SharePointTimeLastModified) != 0)
                    {
                        _logger.Debug("- Update Document : " + name);
                        newMedia.Name = name;
                        newMedia.Created = item.File.TimeCreated;
                        newGeneric.SharePointGUID = item.GUID.ToString();
                        newGeneric.SharePointTimeLastModified = item.File.TimeLastModified;

                        Stream fileStream;
                        Framework.Blobs.Blob blob;

                        // Failures while writing the blob or saving are logged, as when adding.
                        try
                        {
                            fileStream = _helper.GetDocumentStream(item);
                            blob = blobFactory.CreateBlob(newMedia.BinaryDataContainer, Path.GetExtension(name));
                            blob.Write(fileStream);
                            newMedia.BinaryData = blob;
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Failed to update blob", ex);
                        }
                        try
                        {
                            repo.Save(newMedia, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Failed to save to cms", ex);
                        }
                    }
                    else
                    {
                        _logger.Debug("- Nothing to Update for Document : " + name);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the document data from CMS
        /// </summary>
        /// <param name="item">SharePoint Item.</param>
        public void DeleteDocument(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();

            // Any exception from the delete is logged and swallowed, so a failed delete does not
            // stop the caller.
            try
            {
                _logger.Debug("- Delete Document : " + item.File.Title);
                repo.Delete(item.ContentLink, true, AccessLevel.Delete);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete document data from cms", ex);
            }
        }

        /// <summary>
        /// Adds Block data from SharePoint custom list to CMS
        /// </summary>
        /// <param name="item">SPListItem is List item.</param>
        public void AddListItem(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            var blockRepo = _serviceLocator.GetInstance<IContentTypeRepository>();
            var blockCreationRepo = _serviceLocator.GetInstance<ContentMediaResolver>();

            var name = item.DisplayName;

            _logger.Debug("- Add Custom List item : " + name);
            // Custom list items always become SharePointBlockData, whatever fields they hold.
            var type = typeof(SharePointBlockData);

            var block = blockRepo.Load(type);

            ContentReference parentFolderRef;
            if (item.entryPointId != -1)
            {
                parentFolderRef = new ContentReference(item.entryPointId);
            }
            else
            {
                var folderFinder = new FolderData();
                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                parentFolderRef = new ContentReference(parentFolder.RefId);
            }


            // As with documents, an existing block for this GUID in the parent makes the add a
            // no-op.
            var refId = _contentProviderHelper.FindMediaInFolder(item.GUID, parentFolderRef);
            if (refId == null)
            {
                var newBlockData = repo.GetDefault<SharePointBlockData>(parentFolderRef, block.ID);
                // The helper supplies the item's raw data as JSON, which the block keeps for later
                // rendering or comparison.
                newBlockData.Json = _helper.GetRawListItemData(item);

                // The name can only be set through IContent, so it is set only when the created
                // instance implements it.
                if (newBlockData as IContent != null)
                {
                    (newBlockData as IContent).Name = name;
                }
                // With no selected view, the list's first view is used; a list with no views makes
                // First throw.
                if (item.selectedView == null)
                {
                    newBlockData.ViewID = item.ParentList.Views.First().Id.ToString();
                }
                else
                {
                    newBlockData.ViewID = item.selectedView.Id.ToString();
                }

                // The GUID, modified time and view id stored here are what UpdateListItem compares
                // against.
                newBlockData.Created = item.Created;
                newBlockData.SharePointGUID = item.GUID.ToString();
                newBlockData.SharePointTimeLastModified = item.Modified;
                newBlockData.ListID = item.ParentList.Id.ToString();

                try
                {
                    repo.Save(newBlockData as IContent, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to save to cms", ex);
                }
            }
        }

        /// <summary>
        /// Updates the Block data from SharePoint custom list to CMS
        /// </summary>
        /// <param name="item">SPListItem is List item.</param>
        public void UpdateListItem(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            var blockRepo = _serviceLocator.GetInstance<IContentTypeRepository>();
            var blockCreationRepo = _serviceLocator.GetInstance<ContentMediaResolver>();

            var name = item.DisplayName;
            var type = typeof(SharePointBlockData);
            var block = blockRepo.Load(type);

            ContentReference parentFolderRef;
            if (item.entryPointId != -1)
            {
                parentFolderRef = new ContentReference(item.entryPointId);
            }
            else
            {
                var folderFinder = new FolderData();
                var parentFolder = folderFinder.GetFolder(item.ParentFolderSharePointGuid);
                parentFolderRef = new ContentReference(parentFolder.RefId);
            }

            if (item.ContentLink != null)
            {
                // The writable clone must exist before any property can change.
                var newBlockData = repo.Get<SharePointBlockData>(item.ContentLink).CreateWritableClone() as SharePointBlockData;

                if (newBlockData as SharePointBlockData != null)
                {
                    var newGeneric = newBlockData as ISharePointItem;
                    SPListView view = null;
                    if (item.selectedView == null)
                    {
                        view = item.ParentList.Views.First();
                    }
                    else
                    {
                        view = item.selectedView;
                    }

                    // Rewrites when the modified time differs or when the chosen view differs from
                    // the stored ViewID. Example: equal times but a newly selected view still
                    // refresh the JSON and ViewID. For blocks made by AddListItem, ViewID came
                    // from a Guid, so Guid.Parse accepts it.
                    if (item.Modified.CompareTo(newGeneric.SharePointTimeLastModified) != 0 || view.Id != Guid.Parse(newGeneric.ViewID))
                    {
                        _logger.Debug("- Update Custom List item : " + name);
                        newBlockData.Json = _helper.GetRawListItemData(item);

                        if (newBlockData as IContent != null)
                        {
                            (newBlockData as IContent).Name = name;
                        }
                        newBlockData.Created = item.Created;
                        newGeneric.ViewID = view.Id.ToString();
                        newGeneric.SharePointGUID = item.GUID.ToString();
                        newGeneric.SharePointTimeLastModified = item.Modified;

                        try
                        {
                            repo.Save(newBlockData as IContent, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.FullAccess);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Failed to save to cms", ex);
                        }
                    }
                    else
                    {
                        _logger.Debug("- Nothing to Update Custom List item : " + name);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the list item block data from CMS
        /// </summary>
        /// <param name="item">SharePoint Item.</param>
        public void DeleteListItem(SPListItem item)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();

            // As with documents, a failing delete is only logged.
            try
            {
                _logger.Debug("- Delete Custom List item : " + item.Title);
                repo.Delete(item.ContentLink, true, AccessLevel.Delete);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete block data from cms", ex);
            }
        }
    }

    /// <summary>
    /// Pairs a list item with the CMS id and the SharePoint GUID of its parent.
    /// </summary>
    public class SharePointProcessorData
    {
        #region Public Properties

        public SPListItem ItemData { get; set; }
        public int CmsParentId { get; set; }
        public Guid SharePointParentId { get; set; }
        #endregion
    }
}
