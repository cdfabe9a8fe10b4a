/*
 * Compares SharePoint content with CMS content and emits add, update and delete messages through a
 * supplied IMessageEmitterFactory, which does the actual sync work. Services are resolved from the
 * injected service locator on each call. CMS items are found through content types whose model
 * implements ISharePointItem, and they are matched to SharePoint items by GUID. Folder
 * correspondence is looked up in FolderData records, keyed either by CMS content ID or by
 * SharePoint GUID. The selected lists and views come from the configured ListIds setting, whose
 * entries use the same listId~viewId keys that GetListViewPairs builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// Class SharepointToCmsUtilities.
    /// </summary>
    [ServiceConfiguration(typeof(ISharepointToCmsUtilities))]
    public class SharepointToCmsUtilities : ISharepointToCmsUtilities
    {

        /// <summary>
        /// Set once by the constructor; every repository and service is resolved through it when
        /// needed, not stored.
        /// </summary>
        private IServiceLocator _serviceLocator;
        /// <summary>
        /// Initializes a new instance of the <see cref="SharepointToCmsUtilities"/> class.
        /// </summary>
        /// <param name="locator">The locator.</param>
        public SharepointToCmsUtilities(IServiceLocator locator)
        {
            _serviceLocator = locator;
        }
        /// <summary>
        /// Finds the share point items.
        /// </summary>
        /// <returns>IEnumerable&lt;IContent&gt;.</returns>
        public IEnumerable<IContent> FindSharePointItems()
        {
            var lookup = _serviceLocator.GetInstance<IContentTypeRepository>();
            // Keeps only content types backed by a model class implementing ISharePointItem; types
            // with no model class (ModelType null) are skipped before the IsAssignableFrom check.
            var sharePointContentTypes = lookup.List().Where(ctr => ctr.ModelType != null && typeof(ISharePointItem).IsAssignableFrom(ctr.ModelType)).ToList();
            var sharepointItems = new List<ContentReference>();
            foreach (var sharePointType in sharePointContentTypes)
            {
                var usages = _serviceLocator.GetInstance<IContentModelUsage>().ListContentOfContentType(sharePointType);
                // Versions are stripped so that several versions of one item collapse into a
                // single reference through Distinct.
                var list = usages.Select(x => x.ContentLink.ToReferenceWithoutVersion()).Distinct().ToList();
                sharepointItems.AddRange(list);
            }

            var repo = _serviceLocator.GetInstance<IContentRepository>();
            // Loads with master-language fallback, then drops items without a SharePoint GUID and
            // items flagged deleted; the filter is deferred and runs only when the result is
            // enumerated.
            return repo.GetItems(sharepointItems, new LoaderOptions { LanguageLoaderOption.FallbackWithMaster() }).Where(r => !string.IsNullOrEmpty(((ISharePointItem)r).SharePointGUID) && !r.IsDeleted);
        }

        /// <summary>
        /// Finds the supported lists.
        /// </summary>
        /// <returns>IEnumerable&lt;SPList&gt;.</returns>
        public IEnumerable<SPList> FindSupportedLists()
        {
            var service = _serviceLocator.GetInstance<IListsViewsService>();
            // Document libraries come first and generic lists second; Concat is lazy, so both
            // calls' results are only walked when the caller enumerates.
            var first = service.GetLists((int)ListBaseType.DocumentLibrary);
            var second = service.GetLists((int)ListBaseType.GenericList);
            return first.Concat(second);
        }

        /// <summary>
        /// Removes the user added folders.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="folderContentReference">The folder content reference.</param>
        public void RemoveUserAddedFolders(IMessageEmitterFactory emmiter, ContentReference folderContentReference)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            // Only direct children of the given folder are checked; nested folders are not
            // visited.
            var userCreatedFolders = repo.GetChildren<ContentFolder>(folderContentReference);
            var fd = new FolderData();
            foreach (var folder in userCreatedFolders)
            {
                // Looks up the folder mapping record by the CMS folder's content ID.
                fd = fd.GetFolder(folder.ContentLink.ID);
                // A RefId of -1 is treated as no SharePoint mapping, so the folder counts as
                // created in the CMS and a delete message is emitted with the parent's ID as entry
                // point.
                if (fd.RefId == -1)
                {
                    emmiter.Emit<SharePointFolderDeleteMessage>(new SPListItem() { entryPointId = folderContentReference.ID, ContentLink = folder.ContentLink, Folder = new SPFolder() { Name = folder.Name } });
                }
            }
        }

        /// <summary>
        /// Removes the share point added folders.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="folderRef">The folder reference.</param>
        /// <param name="sharepointListItems">The sharepoint list items.</param>
        public void RemoveSharePointAddedFolders(IMessageEmitterFactory emmiter, ContentReference folderRef, IEnumerable<SPListItem> sharepointListItems)
        {
            var repo = _serviceLocator.GetInstance<IContentRepository>();
            var fd = new FolderData();
            var folders = repo.GetChildren<ContentFolder>(folderRef);
            var shouldDelete = false;
            foreach (var folder in folders)
            {
                // Recurses depth-first before deciding about the current folder, so nested folders
                // are handled before their parent.
                RemoveSharePointAddedFolders(emmiter, folder.ContentLink, sharepointListItems);
                // Each folder starts as a delete candidate; only a matching SharePoint folder item
                // clears the flag.
                shouldDelete = true;
                fd = fd.GetFolder(folder.ContentLink.ID);
                // Folders without a mapping record (RefId -1) are left alone here; that case
                // belongs to RemoveUserAddedFolders.
                if (fd.RefId != -1)
                {
                    foreach (var item in sharepointListItems)
                    {
                        // Matches only SharePoint items that are folders and whose GUID equals the
                        // stored folder GUID.
                        if (item.Folder != null && item.GUID == fd.FolderGuid)
                        {
                            shouldDelete = false;
                            // Side effect on the caller's collection: the matched item gets this
                            // parent's ID as its entry point, which persists only if that
                            // collection is materialized rather than a query re-run on each
                            // enumeration.
                            item.entryPointId = folderRef.ID;
                            break;
                        }
                    }
                    if (shouldDelete)
                    {
                        // The delete message identifies the folder by its stored RefId and GUID,
                        // not by the CMS content link.
                        emmiter.Emit<SharePointFolderDeleteMessage>(new SPListItem() { entryPointId = fd.RefId, GUID = fd.FolderGuid, Folder = new SPFolder() { Name = folder.Name } });
                    }
                }
            }
        }

        /// <summary>
        /// Adds the or update item.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="spItem">The sp item.</param>
        /// <param name="cmsItems">The CMS items.</param>
        public void AddOrUpdateItem(IMessageEmitterFactory emmiter, SPListItem spItem, IEnumerable<IContent> cmsItems)
        {
            // Folder items fall through untouched; folders are handled by AddOrUpdateFolder.
            if (spItem.Folder == null)
            {
                foreach (var c in cmsItems)
                {
                    if (c is ISharePointItem)
                    {
                        var mitm1 = c as ISharePointItem;
                        // Compares the GUID's default string form (lowercase with hyphens)
                        // ordinally with the stored string, so a value stored in another format or
                        // case never matches; if several CMS items match, the last one wins.
                        if (spItem.GUID.ToString().Equals(mitm1.SharePointGUID))
                        {
                            spItem.ContentLink = c.ContentLink;
                        }
                    }
                }
                // Add versus update depends only on whether spItem has a ContentLink, whether it
                // was found above or already set by the caller; files become content messages, all
                // other items list-item messages.
                if (spItem.File != null) // its a file!
                {
                    if (spItem.ContentLink == null) // if its not null then it already exists
                    {
                        emmiter.Emit<SharePointContentAddMessage>(spItem);
                    }
                    else
                    {
                        emmiter.Emit<SharePointContentUpdateMessage>(spItem);
                    }
                }
                else // its a list item!
                {
                    if (spItem.ContentLink == null)
                    {
                        emmiter.Emit<SharePointListItemAddMessage>(spItem);
                    }
                    else
                    {
                        emmiter.Emit<SharePointListItemUpdateMessage>(spItem);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the or update folder.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="item">The item.</param>
        /// <returns>ContentReference.</returns>
        public ContentReference AddOrUpdateFolder(IMessageEmitterFactory emmiter, SPListItem item)
        {
            // create or update this item's folder
            var shouldAdd = true;
            ContentReference entrypoint = null;
            var fd = new FolderData();
            // Looks up the folder mapping by the SharePoint item's GUID.
            var folder = fd.GetFolder(item.GUID);

            if (folder.RefId != -1)
            {
                var repo = _serviceLocator.GetInstance<IContentRepository>();
                ContentFolder cf;

                // The mapping counts only if the CMS folder still exists; in that case an update
                // is emitted and the folder's link is returned.
                if (repo.TryGet(new ContentReference(folder.RefId), out cf))
                {
                    emmiter.Emit<SharePointFolderUpdateMessage>(item);
                    shouldAdd = false;
                    entrypoint = cf.ContentLink;
                }
                else
                {
                    // A stale mapping whose CMS folder is gone is deleted, so the add message
                    // below recreates the folder.
                    FolderData.Delete(folder);
                }
            }
            if (shouldAdd)
            {
                emmiter.Emit<SharePointFolderAddMessage>(item);
            }
            // Null whenever an add message was emitted, so callers get a link only for folders
            // that already existed.
            return entrypoint;
        }

        /// <summary>
        /// Deletes the documents and items.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="cmsListItems">The CMS list items.</param>
        /// <param name="sharepointListItems">The sharepoint list items.</param>
        public void DeleteDocumentsAndItems(IMessageEmitterFactory emmiter, IEnumerable<IContent> cmsListItems, IEnumerable<SPListItem> sharepointListItems)
        {
            foreach (var cmsListItem in cmsListItems)
            {
                var mediaItem = cmsListItem as ISharePointItem;
                // A CMS item is orphaned when no SharePoint item carries its GUID; new Guid throws
                // a FormatException if the stored SharePointGUID is not a valid GUID string.
                if (cmsListItem != null && sharepointListItems.FirstOrDefault(i => i.GUID == new Guid(mediaItem.SharePointGUID)) == null)
                {
                    // Items of any other SharePointItemType emit nothing.
                    if (mediaItem.Type == SharePointItemType.ListItem)
                    {
                        // The message item is rebuilt from CMS data: the file name comes from the
                        // content name and the GUID from the stored value.
                        emmiter.Emit<SharePointListItemDeleteMessage>(new SPListItem { File = new SPFile { Name = cmsListItem.Name }, ContentLink = cmsListItem.ContentLink, GUID = new Guid(mediaItem.SharePointGUID) });
                    }
                    else if (mediaItem.Type == SharePointItemType.LibraryItem)
                    {
                        emmiter.Emit<SharePointContentDeleteMessage>(new SPListItem { File = new SPFile { Name = cmsListItem.Name }, ContentLink = cmsListItem.ContentLink, GUID = new Guid(mediaItem.SharePointGUID) });
                    }
                }
            }
        }

        /// <summary>
        /// Gets the list view pairs.
        /// </summary>
        /// <param name="lists">The lists.</param>
        /// <returns>IEnumerable&lt;KeyValuePair&lt;System.String, System.String&gt;&gt;.</returns>
        public IEnumerable<KeyValuePair<string, string>> GetListViewPairs(IEnumerable<SPList> lists)
        {
            // Keeps lists whose BaseTemplate number is defined in SupportedBaseTemplates; the
            // casts only convert the number for Enum.IsDefined.
            var list = lists.Where(list1 => Enum.IsDefined(typeof(ConnectForSharePoint.SupportedBaseTemplates), (int)((ConnectForSharePoint.SupportedBaseTemplates)list1.BaseTemplate)));
            // Each visible view becomes one pair with key "listId~viewId" and label "List title -
            // View title"; a list with two visible views and one hidden view yields two pairs.
            var list2 = list.SelectMany(spl => spl.Views.Where(view => !view.Hidden).Select(spv => new KeyValuePair<string, string>(string.Format("{0}~{1}", spl.Id, spv.Id), string.Format("{0} - {1}", spl.Title, spv.Title))));
            return list2;
        }
        /// <summary>
        /// Gets the selected list view ids.
        /// </summary>
        /// <param name="lists">The lists.</param>
        /// <returns>IEnumerable&lt;KeyValuePair&lt;System.String, System.String&gt;&gt;.</returns>
        public IEnumerable<KeyValuePair<string, string>> GetSelectedListViewIds(IEnumerable<SPList> lists)
        {
            // Splits the setting on ";" and keeps empty entries; an entry must equal a pair key
            // exactly, including the GUID's text format and case.
            var listIds = Configuration.SharePointSettings.Current.ListIds.Split(new[] { ";" }, StringSplitOptions.None);
            var pairs = this.GetListViewPairs(lists);
            return pairs.Where(li => listIds.Contains(li.Key));
        }
        /// <summary>
        /// Queues the root folders for delete.
        /// </summary>
        /// <param name="emmiter">The emmiter.</param>
        /// <param name="splists">The splists.</param>
        public void QueueRootFoldersForDelete(IMessageEmitterFactory emmiter, IEnumerable<SPList> splists, IEnumerable<string> listids = null)
        {
            // Walks every configured list/view pair that is still present in the supplied lists.
            var listIds = this.GetSelectedListViewIds(splists);
            foreach (var listId in listIds)
            {
                var shoulddelete = true;
                var idListAndView = listId.Key.Split(new[] { '~' });
                // The key is split back into a list GUID and a view GUID; each key was built from
                // splists, so the lookup finds the list it came from.
                var spList = splists.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[0])));
                var selectedView = spList.Views.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[1])));

                // When listids is given, any entry whose list part matches this list keeps its
                // root folder, whatever view it names; when listids is null, every selected list's
                // root folder is queued for delete.
                if (listids != null)
                {
                    foreach (var id in listids)
                    {
                        var parts = id.Split(new[] { '~' });
                        if (spList.Id == Guid.Parse(parts[0]))
                        {
                            shoulddelete = false;
                            break;
                        }
                    }
                }
                if (shoulddelete)
                {
                    emmiter.Emit<SharePointFolderDeleteMessage>(CreateParentSPListItem(spList, selectedView));
                }
            }
        }

        /// <summary>
        /// Creates the parent sp list item.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="view">The view.</param>
        /// <returns>SPListItem.</returns>
        public SPListItem CreateParentSPListItem(SPList list, SPListView view)
        {
            var title = list.Title + " - " + view.Title;
            // GUID is the list's ID and the entry point is the configured one, so root folders are
            // keyed by list, not by view; the folder name joins list and view titles, while Title
            // holds only the view title.
            var item = new SPListItem() { GUID = list.Id, entryPointId = Configuration.SharePointSettings.Current.EntryPoint.ID, Title = view.Title, Folder = new SPFolder() { Name = title } };
            return item;
        }
    }
}
