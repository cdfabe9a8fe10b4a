/*
 * Serves an admin settings page that links the CMS to a SharePoint site, picks which libraries and
 * views to sync, and chooses the CMS content folder that receives the synced assets. Connect_Click
 * checks the credentials typed into the form by building a throwaway SharePointSettings in
 * TestConnection, while first load and Refresh use the saved settings through the registered list
 * service. Save_Click validates or creates the entry point folder, queues deletions for folders
 * that will no longer be synced, writes SharePointSettings.Current, resets cached auth data and
 * starts the metadata processor. The password travels between requests in session state, and the
 * new-folder choice made by GetEntryPointFolderName is kept in static fields until Save_Click
 * reads and clears it.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;

using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Processor;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.ConnectForSharePoint.SPServices.REST;

using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.WebForms;
using EPiServer.UI.WebControls;
using EPiServer.DataAccess;
using EPiServer.Web;

namespace EPiServer.ConnectForSharePoint.Web
{
    [GuiPlugIn(Area = PlugInArea.AdminConfigMenu, UrlFromModuleFolder = "Web/SharePointConfiguration.aspx", LanguagePath = "/sharepoint/admin")]
    public partial class SharePointConfiguration : WebFormsBase
    {
        /// <summary>
        /// Session key for the SharePoint password. OnInit seeds it from the saved settings on
        /// first load, Connect_Click overwrites it with the typed value, and ConfiguredPassword
        /// reads it back.
        /// </summary>
        private const string SharePointUserPassword = "sharepoint-user-password";
        private static readonly ILogger _logger = LogManager.GetLogger();

        private static readonly IContentRepository _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();

        /// <summary>
        /// Static fields, so they are shared by all requests in the application.
        /// GetEntryPointFolderName sets them, and Save_Click reads them and resets the flag.
        /// </summary>
        private static string _newFolderName;
        private static bool _createNewEntryPointFolder = false;

        /// <summary>
        /// Returns the live settings object, so Refresh's enabled state in ActivateControls follows
        /// whatever Save_Click has just written.
        /// </summary>
        protected SharePointSettings CurrentSettings
        {
            get { return SharePointSettings.Current; }
        }

        private string ConfiguredUrl
        {
            get { return this.ServerUrl.Text.Trim();}
        }

        private string ConfiguredUsername
        {
            get { return this.Username.Text.Trim(); }
        }

        /// <summary>
        /// Reads from session rather than from the Password textbox, so the value is available on
        /// postbacks where the box was not resubmitted. It can be null before OnInit or
        /// Connect_Click has stored anything.
        /// </summary>
        private string ConfiguredPassword
        {
            get { return (string)Session[SharePointUserPassword]; }
        }

        private string ConfiguredClientId
        {
            get { return this.ClientId.Text.Trim(); }
        }

        private string ConfiguredClientSecret
        {
            get { return this.ClientSecret.Text.Trim(); }
        }

        private string ConfiguredRealm
        {
            get { return this.Realm.Text.Trim(); }
        }

        /// <summary>
        /// Page method for client polling. It returns the same string as QueueCount.
        /// </summary>
        [WebMethod]
        public static string getCurrentQueCount()
        {
            return QueueCount;
        }

        /// <summary>
        /// Reports pending work as a string. With 3 queued messages it returns "3". With an empty
        /// queue it returns "1" while the metadata processor is still running, and otherwise "0",
        /// so callers can treat any value above zero as busy.
        /// </summary>
        public static string QueueCount
        {
            get
            {
                string count = "0";
                var emitterFactory = new SharePointMessageEmitterFactory();
                if(emitterFactory.QueueCount > 0)
                {
                    count = emitterFactory.QueueCount.ToString();
                }
                else
                {
                    var metadataProcessor = ServiceLocator.Current.GetInstance<IMetaDataProcessor>();
                    if (metadataProcessor.IsRunning())
                    {
                        count = "1";
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Builds the display path of the chosen folder by walking parents up to the global assets
        /// root. For example, Docs under Media under the root gives "RootName/Media/Docs". When
        /// isChecked is true it also records newFolderName for Save_Click and appends it, giving
        /// "RootName/Media/Docs/NewName".
        /// </summary>
        [WebMethod]
        public static string GetEntryPointFolderName(string id, bool isChecked = false, string newFolderName = "")
        {
            IContent content = _contentRepository.Get<IContent>(new ContentReference(id));
            var entryPointFolderName = content.Name;
            // The root itself needs no walk; its own name is the whole path.
            if (id != SiteDefinition.Current.GlobalAssetsRoot.ID.ToString())
            {

                ContentReference folderParantLink = content.ParentLink;
                bool isTopLevelFolder = false;
                // Each pass prepends the parent's name. The loop stops after the root's name has
                // been added, or when a parent link is null.
                while (folderParantLink != null && !isTopLevelFolder)
                {
                    ContentFolder parentFolder = _contentRepository.Get<ContentFolder>(new ContentReference(folderParantLink.ID));
                    entryPointFolderName = parentFolder.Name + "/" + entryPointFolderName;
                    if (folderParantLink == SiteDefinition.Current.GlobalAssetsRoot)
                    {
                        isTopLevelFolder = true;
                    }
                    folderParantLink = parentFolder.ParentLink;
                }
            }

            if (isChecked)
            {
                _newFolderName = newFolderName;
                entryPointFolderName = entryPointFolderName + "/" + newFolderName;
            }
            // Stored even when false, so unchecking the box cancels a folder creation that was
            // requested earlier.
            _createNewEntryPointFolder = isChecked;
            return entryPointFolderName;
        }

        /// <summary>
        /// Non-admins are rejected before anything is bound or read from settings.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            if (!Security.PrincipalInfo.HasAdminAccess)
            {
                throw new AccessDeniedException();
            }


            // Only the initial GET seeds the session password. Later postbacks keep whatever
            // Connect_Click stored, so a typed but unsaved password survives.
            if (!Page.IsPostBack)
            {
                Session[SharePointUserPassword] = SharePointSettings.Current.Password;
            }
            // Binds data expressions on the page's controls before base initialization runs.
            DataBind();

            base.OnInit(e);
        }

        /// <summary>
        /// Initial load only. If saved credentials are complete, the page lists the libraries using
        /// the saved configuration, with no test connection.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            if (!Page.IsPostBack)
            {
                if (PreAuthenticationCheck())
                {
                    string errorMessage;
                    IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists = GetMediaLists(false, out errorMessage);

                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        ActivateControls(false);
                        ShowMessage(errorMessage, true);
                    }
                    else
                    {
                        BindListData(mediaLists);
                    }
                    // While items are queued or the processor is running, editing and connecting
                    // are locked so settings cannot change during a sync.
                    if (Convert.ToInt32(QueueCount) > 0)
                    {
                        Connect.Enabled = false;
                        ActivateControls(false);
                    }

                    // If entry point folder has been deleted, disable refresh and warn the user
                    var metadataProcessor = ServiceLocator.Current.GetInstance<IContentRepository>();
                    // The entry point counts as missing when it is empty, cannot be loaded as a
                    // ContentFolder, or sits in the trash. In any of these cases Refresh is
                    // disabled, because syncing would have no target.
                    bool isFolderExisted = metadataProcessor.TryGet<ContentFolder>(SharePointSettings.Current.EntryPoint, out var folder);
                    if (ContentReference.EmptyReference == SharePointSettings.Current.EntryPoint || !isFolderExisted || folder.IsDeleted)
                    {
                        Refresh.Enabled = false;
                        string errorInfo = string.Format(Translate("/sharepoint/admin/message/folderdeleted"),
                                        SharePointSettings.Current.PreviousEntryPointFolderName);
                        ShowMessage(errorInfo.ToString().Replace(Environment.NewLine, "<br/>"), true);
                    }
                }
            }
        }

        /// <summary>
        /// Renders one list row. The pair key has the form "listId~title", so "abc~Documents" gives
        /// the checkbox label "Documents" and the value "abc". The pair value is the list's views.
        /// </summary>
        protected void lvLists_ItemDataBound(object sender, ListViewItemEventArgs e)
        {
            if (e.Item.ItemType == ListViewItemType.DataItem)
            {
                var item = (ListViewDataItem)e.Item;
                var chkList = (CheckBox)e.Item.FindControl("chkList");
                var ddViews = (DropDownList)e.Item.FindControl("ddViews");
                if (chkList != null && ddViews != null)
                {
                    var pairs = (KeyValuePair<string, List<KeyValuePair<string, string>>>)item.DataItem;
                    // Saved selections are semicolon-separated. The list checkbox is ticked when
                    // any saved entry starts with this list's id, while a view is preselected only
                    // on an exact key match.
                    var actualIDs = SharePointSettings.Current.ListIds.Split(new string[] { ";" }, StringSplitOptions.None);
                    var listInfo = pairs.Key.Split('~');
                    chkList.Text = listInfo[1];
                    chkList.Checked = Array.Exists(actualIDs,element => element.StartsWith(listInfo[0]));
                    chkList.InputAttributes.Add("Value", listInfo[0]);

                    pairs.Value.ConvertAll(x => new KeyValuePair<string, string>(x.Key.Split('~')[1], x.Value));
                    // The dropdown shows each view's Value as text and posts its Key as the value.
                    ddViews.DataSource = pairs.Value;
                    ddViews.DataTextField = "Value";
                    ddViews.DataValueField = "Key";
                    ddViews.DataBind();

                    // Selects the first view whose key appears in the saved ids. If none matches,
                    // the dropdown keeps its default first item.
                    foreach (ListItem li in ddViews.Items)
                    {
                        if (Array.Exists(actualIDs, element => element == li.Value))
                        {
                            ddViews.SelectedValue = li.Value;
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Tests the credentials in the form, not the saved ones. The password must go into session
        /// first, because PreAuthenticationCheck and TestConnection read it through
        /// ConfiguredPassword.
        /// </summary>
        protected void Connect_Click(object sender, EventArgs e)
        {
            Session[SharePointUserPassword] = Password.Text.Trim();

            if (PreAuthenticationCheck())
            {
                string errorMessage;
                IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists = GetMediaLists(true, out errorMessage);

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Connect.Enabled = true;
                    ShowMessage(errorMessage, true);
                }
                else
                {
                    BindListData(mediaLists);
                }
            }
            else
            {
                // With incomplete credentials the list selector stays hidden, and Connect stays
                // usable so the user can retry.
                Connect.Enabled = true;
                ListSelectorLabel.Enabled = false;
                ListSelectorLabel.Visible = false;
            }
        }

        /// <summary>
        /// Validates the entry point, may create a new folder, re-tests the connection, checks the
        /// selected views, then writes settings, adjusts folder security and starts syncing. Any
        /// validation error returns early, before anything is saved.
        /// </summary>
        protected void Save_Click(object sender, EventArgs e)
        {
            // Swaps the EntryPoint field to point at the cache textbox when that box has text, so
            // every later EntryPoint.Text read in this request uses the cached id.
            if(!String.IsNullOrEmpty(EntryPointCache.Text))
            {
                EntryPoint = EntryPointCache;
            }

            MessagePanel.Visible = false;

            if (!this.Page.IsValid)
            {
                return;
            }

            // Incomplete credentials stop the save; PreAuthenticationCheck has already shown the
            // message on this postback.
            if (PreAuthenticationCheck() == false)
            {
                return;
            }

            int entryPointID = 0;
            bool isValidEntryPoint = Int32.TryParse(EntryPoint.Text.Trim(), out entryPointID);
            var errorBuilder = new StringBuilder();
            if (isValidEntryPoint)
            {
                var contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
                ContentReference newFolderContentRef = new ContentReference(entryPointID);

                // Existing-folder path. The target must be a live ContentFolder. When it differs
                // from the current entry point, it must also be empty and must not lie inside the
                // current entry point's subtree.
                if (!_createNewEntryPointFolder)
                {
                    try
                    {
                        var newEntryPointCMSFolder = contentRepository.Get<IContent>(newFolderContentRef);
                        if (newEntryPointCMSFolder == null || newEntryPointCMSFolder.IsDeleted || !(newEntryPointCMSFolder is ContentFolder))
                        {
                            errorBuilder.AppendLine(Translate("/sharepoint/admin/message/entrypointmustbecontentfolder"));
                        }
                        else
                        {
                            // Re-saving the same entry point skips the emptiness and ancestry
                            // checks, because that folder already holds synced content.
                            if (entryPointID != SharePointSettings.Current.EntryPoint.ID)
                            {
                                var childrenItems = contentRepository.GetChildren<IContent>(newFolderContentRef);
                                if (childrenItems.Any())
                                {
                                    errorBuilder.AppendLine(Translate("/sharepoint/admin/message/entrypointmustnothavechildren"));
                                }

                                ContentReference sameContentRef = new ContentReference(SharePointSettings.Current.EntryPoint.ID);
                                var ancestors = contentRepository.GetAncestors(newFolderContentRef);
                                foreach (var ancestor in ancestors)
                                {
                                    if (ancestor.ContentLink == sameContentRef)
                                    {
                                        errorBuilder.AppendLine(Translate("/sharepoint/admin/message/entrypointcannotbechildofprevious"));
                                        break;
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        errorBuilder.AppendLine(Translate("/sharepoint/admin/message/entrypointmustbecontentfolder"));
                        _logger.Error("Error when saving entry point", ex);
                    }
                }
                else
                {
                    // Reset entry point folder creation flag
                    _createNewEntryPointFolder = false;

                    ContentReference sameContentRef = new ContentReference(SharePointSettings.Current.EntryPoint.ID);
                    var ancestors = contentRepository.GetAncestors(newFolderContentRef);
                    foreach (var ancestor in ancestors)
                    {
                        if (ancestor.ContentLink == sameContentRef)
                        {
                            errorBuilder.AppendLine(Translate("/sharepoint/admin/message/entrypointcannotbechildofprevious"));
                            break;
                        }
                    }

                    if (errorBuilder.Length == 0)
                    {
                        var editableFolder = _contentRepository.GetDefault<ContentFolder>(newFolderContentRef);
                        editableFolder.Name = _newFolderName;
                        // Clearing ContentLink makes Save create new content instead of updating
                        // an existing item.
                        editableFolder.ContentLink = ContentReference.EmptyReference;
                        editableFolder.ParentLink = newFolderContentRef;

                        var savedRef = _contentRepository.Save(editableFolder, SaveAction.Publish, AccessLevel.FullAccess);
                        entryPointID = savedRef.ID;
                    }
                }
            }
            else
            {
                errorBuilder.AppendLine(Translate("/sharepoint/admin/message/invalidentrypoint"));
            }

            // On error the textboxes are restored from saved settings and the pending new-folder
            // name is dropped. The list view is re-populated from a fresh connection test so the
            // page still shows the libraries.
            if (errorBuilder.Length > 0)
            {
                EntryPointFolderName.Text = SharePointSettings.Current.EntryPointFolderName;
                EntryPoint.Text = SharePointSettings.Current.EntryPoint.ID.ToString();
                _newFolderName = string.Empty;

                string errorMessage;
                IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists = GetMediaLists(true, out errorMessage);

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    errorBuilder.AppendLine(errorMessage);
                }

                ShowMessage(errorBuilder.ToString().Replace(Environment.NewLine, "<br/>"), true);
                BindListViewData(SharePointHelper.GetListViewPairsData(mediaLists));
                return;
            }

            // Re-tests with the form's credentials, so the lists used for matching and processing
            // reflect the configuration about to be saved.
            string errorMessage2;
            IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists2 = GetMediaLists(true, out errorMessage2);

            if (!string.IsNullOrEmpty(errorMessage2))
            {
                ActivateControls(false);
                ShowMessage(errorMessage2, true);
                return;
            }

            List<string> checkedIds = new List<string>();
            // The hidden field holds comma-separated view ids. For example, "a,b," becomes
            // ["a","b"], and an empty value yields an empty list.
            var arrData = hdnSelectedViews.Value.TrimEnd(',');
            checkedIds = arrData.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // if there is no saved ID existing in SharePoint
            if (!IsAnyMatchedId(checkedIds, mediaLists2))
            {
                ShowMessage(Translate("/sharepoint/admin/message/listviewnotmatched"), true);
                return;
            }

            try
            {
                string previousListIds = SharePointSettings.Current.ListIds;
                var previousEntryPoint = SharePointSettings.Current.EntryPoint;
                var processor = ServiceLocator.Current.GetInstance<EPiServer.ConnectForSharePoint.Processor.IMetaDataProcessor>();
                // A new entry point or site URL makes every tracked folder obsolete. Each one
                // still present in the CMS gets a delete message, and records of folders that can
                // no longer be loaded are removed directly.
                if (entryPointID != SharePointSettings.Current.EntryPoint.ID || !ConfiguredUrl.Equals(SharePointSettings.Current.SiteUrl))
                {
                    var emitterFactory = new SharePointMessageEmitterFactory();
                    var folderData = new FolderData();
                    // Delete all media data list because of entry point changing
                    var foldersToDelete = folderData.GetFolders();
                    foreach (var folder in foldersToDelete)
                    {
                        ContentFolder resultedFolder;
                        if (_contentRepository.TryGet(new ContentReference(folder.RefId), out resultedFolder))
                        {
                            // The message carries the old entry point id, because settings are
                            // overwritten only after this loop.
                            emitterFactory.Emit<SharePointFolderDeleteMessage>(new EPiServer.ConnectForSharePoint.Models.SPListItem()
                                                    {
                                                        entryPointId = SharePointSettings.Current.EntryPoint.ID,
                                                        Folder = new EPiServer.ConnectForSharePoint.Models.SPFolder() { Name = resultedFolder.Name },
                                                        GUID = folder.FolderGuid
                                                    });
                        }
                        else  // falldown case, the ghost folder still existed
                        {
                            EPiServer.ConnectForSharePoint.Models.FolderData.Delete(folder);
                        }
                    }
                }
                else 
                {
                    // Delete sub-page in GroupingRootPage if not selected
                    var serviceLocator = ServiceLocator.Current;
                    var sharepointToCmsUtilities = new SharepointToCmsUtilities(serviceLocator);
                    var emitterFactory = new SharePointMessageEmitterFactory();

                    sharepointToCmsUtilities.QueueRootFoldersForDelete(emitterFactory, mediaLists2, checkedIds);
                }

                SharePointSettings.Current.SiteUrl = ConfiguredUrl.EndsWith(@"/") ? ConfiguredUrl : ConfiguredUrl + @"/";
                SharePointSettings.Current.Username = RBModernAuth.Checked? "" : ConfiguredUsername;
                SharePointSettings.Current.Password = RBModernAuth.Checked ? "" : ConfiguredPassword;
                SharePointSettings.Current.ClientId = RBModernAuth.Checked ? ConfiguredClientId : "";
                SharePointSettings.Current.ClientSecret = RBModernAuth.Checked ? ConfiguredClientSecret : "";
                SharePointSettings.Current.Realm = RBModernAuth.Checked ? ConfiguredRealm : "";

                // Joined with ";", which is the separator lvLists_ItemDataBound and
                // AppendListItemCollection split on.
                SharePointSettings.Current.ListIds = string.Join(";", checkedIds);
                SharePointSettings.Current.EntryPoint = new ContentReference(entryPointID);
                SharePointSettings.Current.EntryPointFolderName = EntryPointFolderName.Text;
                SharePointSettings.Current.IsSharePointOnline = RBOnline.Checked;
                SharePointSettings.Current.IsModernAuth = RBModernAuth.Checked;
                SharePointSettings.Current.Save();

                // Clean up all caches to avoid incorrect authentication or doc sync error.
                CacheManager.Remove(SharePointHelper.FormDigestValueCacheKey);
                CacheManager.Remove(SharePointHelper.AccessTokenCacheKey);

                var contentSecurityRepository = ServiceLocator.Current.GetInstance<EPiServer.DataAbstraction.IContentSecurityRepository>();

                // Inherited permissions are first converted to local entries so that adding
                // CmsAdmins full access affects only the entry point. Replace then writes the
                // whole descriptor.
                var descriptor = contentSecurityRepository.Get(SharePointSettings.Current.EntryPoint).CreateWritableClone() as IContentSecurityDescriptor;
                if (descriptor.IsInherited)
                {
                    descriptor.ToLocal();
                }
                descriptor.AddEntry(new AccessControlEntry("CmsAdmins", AccessLevel.FullAccess));
                contentSecurityRepository.Save(SharePointSettings.Current.EntryPoint, descriptor, SecuritySaveType.Replace);

                // Kick off assets synchronization process
                processor.BeginProcessing(SharePointSettings.Current.ListIds, mediaLists2);

                // After processing starts, the queue count is shown and editing is locked,
                // matching the busy state OnLoad applies.
                QueueCountTB.Text = QueueCount;
                Connect.Enabled = false;
                ActivateControls(false);
            }
            catch (Exception ex)
            {
                // Any failure from deleting folders through starting processing resets the current
                // settings and shows the exception message.
                SharePointSettings.Current.Reset();
                ShowMessage(string.Format(Translate("/sharepoint/admin/message/saveerror"), ex.Message), true);
                return;
            }

            // A save with no lists selected still succeeds, but it is reported with the warning
            // style.
            if (checkedIds.Count() == 0)
            {
                ShowMessage(Translate("/sharepoint/admin/message/savesuccesswithnomedia"), true);
                return;
            }

            ShowMessage(Translate("/sharepoint/admin/message/savesuccess"), false);
            _createNewEntryPointFolder = false;

            BindListViewData(SharePointHelper.GetListViewPairsData(mediaLists2));
        }

        /// <summary>
        /// Re-syncs the saved selection using the saved configuration. Nothing happens when the
        /// lists come back null or empty, and the error text is not displayed.
        /// </summary>
        protected void Refresh_Click(object sender, EventArgs e)
        {
            string errorMessage;
            IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists = GetMediaLists(false, out errorMessage);

            if (mediaLists != null && mediaLists.Any())
            {
                var processor = ServiceLocator.Current.GetInstance<EPiServer.ConnectForSharePoint.Processor.IMetaDataProcessor>();
                processor.BeginProcessing(SharePointSettings.Current.ListIds, mediaLists);
                ShowMessage(Translate("/sharepoint/admin/message/refreshsuccess"), false);

                QueueCountTB.Text = QueueCount;
                Connect.Enabled = false;
                ActivateControls(false);

                BindListViewData(SharePointHelper.GetListViewPairsData(mediaLists));
            }
        }

        /// <summary>
        /// A null result means connecting failed, so the selector stays hidden. Otherwise the rows
        /// are bound and editing is enabled. The success message appears only on postbacks, keeping
        /// the first page load quiet.
        /// </summary>
        private void BindListData(IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists)
        {
            if (mediaLists == null)
            {
                ListSelectorLabel.Enabled = false;
                ListSelectorLabel.Visible = false;
                return;
            }

            ListSelectorLabel.Enabled = true;
            ListSelectorLabel.Visible = true;

            BindListViewData(SharePointHelper.GetListViewPairsData(mediaLists));

            ActivateControls(true);

            if (Page.IsPostBack)
            {
                ShowMessage(Translate("/sharepoint/admin/message/connectsuccess"), false);
            }
        }

        private void BindListViewData(List<KeyValuePair<string, List<KeyValuePair<string, string>>>> listViewPairs)
        {
            lvLists.DataSource = listViewPairs;
            lvLists.DataBind();
        }

        /// <summary>
        /// With isTest true the form's credentials are tried through TestConnection; otherwise the
        /// registered list service is used. Document libraries come first, followed by generic
        /// lists. On failure it returns null with errorMessage set, and on success errorMessage
        /// stays empty.
        /// </summary>
        private IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> GetMediaLists(bool isTest, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                if (isTest)
                {
                    return TestConnection();
                }
                var listsViewsService = ServiceLocator.Current.GetInstance<IListsViewsService>();

                IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists =
                        listsViewsService.GetLists(Convert.ToInt32(ListBaseType.DocumentLibrary));

                IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> assetLists =
                        listsViewsService.GetLists(Convert.ToInt32(ListBaseType.GenericList));

                return mediaLists.Concat(assetLists);
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot connect to SharePoint.", ex);

                // An HTTP 401 or 404 from a WebException gets a specific translated reason. Other
                // status codes fall through to the HResult check below.
                var webEx = ex as WebException;
                HttpWebResponse response = webEx != null ? (HttpWebResponse)webEx.Response : null;

                if (response != null)
                {
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            errorMessage = string.Format(Translate("/sharepoint/admin/message/connecttosharepointerror"),
                                          Translate("/sharepoint/admin/message/unauthorizederror"));
                            return null;
                        case HttpStatusCode.NotFound:
                            errorMessage = string.Format(Translate("/sharepoint/admin/message/connecttosharepointerror"),
                                          Translate("/sharepoint/admin/message/notfounderror"));
                            return null;
                    }
                }

                // One particular HResult is also reported as unauthorized; any other exception
                // shows its own message inside the connection-error text.
                if (ex.HResult == -2147186539)
                {
                    errorMessage = string.Format(Translate("/sharepoint/admin/message/connecttosharepointerror"),
                                            Translate("/sharepoint/admin/message/unauthorizederror"));
                }
                else
                {
                    errorMessage = string.Format(Translate("/sharepoint/admin/message/connecttosharepointerror"),
                                                ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Clears the cached digest, token and cookies so the probe authenticates afresh with the
        /// form's values. The services are built around a temporary settings object that is never
        /// saved, so a failed test leaves the stored configuration untouched.
        /// </summary>
        private IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> TestConnection()
        {
            CacheManager.Remove(SharePointHelper.FormDigestValueCacheKey);
            CacheManager.Remove(SharePointHelper.AccessTokenCacheKey);
            CacheManager.Remove(SharePointHelper.CookieContainerCacheKey);
            SharePointSettings spSettings = new SharePointSettings
            {
                SiteUrl = ConfiguredUrl,
                Username = ConfiguredUsername,
                Password = ConfiguredPassword,
                ClientId = ConfiguredClientId,
                ClientSecret = ConfiguredClientSecret,
                Realm = ConfiguredRealm,
                IsSharePointOnline = RBOnline.Checked,
                IsModernAuth = RBModernAuth.Checked
            };

            var spRestClient = new SPRestClient(spSettings);
            var endpointContextService = new EndpointContextService { EndpointContext = spRestClient };
            var listsViewsService = new ListsViewsService { EndpointContextService = endpointContextService };

            IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> mediaLists = listsViewsService.GetLists(Convert.ToInt32(ListBaseType.DocumentLibrary));
            IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> assetLists = listsViewsService.GetLists(Convert.ToInt32(ListBaseType.GenericList));
            return mediaLists.Concat(assetLists);
        }

        /// <summary>
        /// Basic auth needs a URL, username and password. Any other choice needs a client id,
        /// secret, URL and realm. The warning is shown only on postbacks, so the first load stays
        /// silent when nothing is configured yet.
        /// </summary>
        private bool PreAuthenticationCheck()
        {
            if (RBBasicAuth.Checked == true)
            {
                if (string.IsNullOrEmpty(ConfiguredUrl) || string.IsNullOrEmpty(ConfiguredUsername) || string.IsNullOrEmpty(ConfiguredPassword))
                {
                    if (Page.IsPostBack)
                    {
                        ShowMessage(Translate("/sharepoint/admin/message/nourlusernamepasswordspecified"), true);
                    }

                    return false;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(ConfiguredClientId) || string.IsNullOrEmpty(ConfiguredClientSecret) || string.IsNullOrEmpty(ConfiguredUrl) || string.IsNullOrEmpty(ConfiguredRealm))
                {
                    if (Page.IsPostBack)
                    {
                        ShowMessage(Translate("/sharepoint/admin/message/nourlusernamepasswordspecified"), true);
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true for an empty selection and false when the site has no lists. Otherwise it
        /// is true when at least one view key from GetListViewPairs is among the checked ids.
        /// </summary>
        private bool IsAnyMatchedId(IEnumerable<string> checkedIds, IEnumerable<EPiServer.ConnectForSharePoint.Models.SPList> lists)
        {
            if (checkedIds.Count() < 1)
            {
                return true;
            }

            if (lists.Count() < 1)
            {
                return false;
            }

            var idPairs = SharePointHelper.GetListViewPairs(lists);
            return idPairs.Where(lvId => checkedIds.Contains(lvId.Key)).Count() > 0;
        }

        /// <summary>
        /// Refills a list control from id/name pairs, skipping default pairs. Each item's text is
        /// HTML-encoded and it is preselected when its key is among the saved semicolon-separated
        /// ids.
        /// </summary>
        private void AppendListItemCollection(ListControl listControl, IEnumerable<KeyValuePair<string, string>> idPairs)
        {
            listControl.Items.Clear();

            var listItorator = idPairs.GetEnumerator();
            string[] actualIDs = SharePointSettings.Current.ListIds.Split(new string[] { ";" }, StringSplitOptions.None);
            while (listItorator.MoveNext())
            {
                KeyValuePair<string, string> pair = listItorator.Current;
                if (!new KeyValuePair<string, string>().Equals(pair))
                {
                    var item = new ListItem(Server.HtmlEncode(pair.Value), pair.Key, true);
                    item.Selected = actualIDs.Contains(pair.Key);
                    listControl.Items.Add(item);
                }

            }
        }

        /// <summary>
        /// Refresh depends only on whether ids have been saved, not on active. Connect is only ever
        /// re-enabled here, and only when active is true, which also clears the hidden
        /// credentials-changed flag.
        /// </summary>
        private void ActivateControls(bool active)
        {
            ListSelector.Visible = true;
            ListSelector.Enabled = active;
            Save.Enabled = active;
            Refresh.Enabled = !string.IsNullOrEmpty(CurrentSettings.ListIds);

            if (active)
            {
                Connect.Enabled = active;
                hdnCredentialsChanged.Value = "";
            }
        }

        private void ShowMessage(string msg, bool isWarning)
        {
            ShowMessage(msg, null, isWarning);
        }

        /// <summary>
        /// Each call adds another panel, so several messages in one request stack up. The text goes
        /// into a Literal as markup, which is why callers turn newlines into "&lt;br/&gt;".
        /// </summary>
        private void ShowMessage(string msg, string tooltip, bool isWarning)
        {
            var pnlMsg = new Panel();
            if (!string.IsNullOrEmpty(tooltip))
            {
                MessagePanel.ToolTip = tooltip;
            }
            pnlMsg.CssClass = isWarning ? "EP-systemMessage EP-systemMessage-Warning" : "EP-systemMessage";
            pnlMsg.Controls.Add(new Literal { Text = msg });

            MessagePanel.Controls.Add(pnlMsg);
            MessagePanel.Visible = true;
        }

        /// <summary>
        /// Adds a plain-style note panel to the connection area and makes it visible. Repeated
        /// calls stack like ShowMessage.
        /// </summary>
        private void ShowConnectionNote(string msg)
        {
            var pnlMsg = new Panel();
            pnlMsg.CssClass = "EP-systemMessage";
            pnlMsg.Controls.Add(new Literal { Text = msg });

            ConnectionNote.Controls.Add(pnlMsg);
            ConnectionNote.Visible = true;
        }
    }
}
