/*
 * Loads SharePoint files and folders through REST calls and turns the JSON responses into SP model
 * objects. Each public method builds a RestJsonRequest, sends it through the base class, and hands
 * the raw response string to a private Build or Update helper. That helper deserializes the string
 * and converts it with one of the four mapper fields. Results are also written back into the
 * caller's objects (list item, folder or list), so the object graph is updated in place as well as
 * returned. An empty response gives null, or an empty sequence for file lists, instead of an
 * exception.
 */
using EPiServer.ConnectForSharePoint.Mappers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using EPiServer.ConnectForSharePoint.Rest.Models;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{    
    [ServiceConfiguration(ServiceType = typeof(IFilesFoldersService))]
    public class FilesFoldersService : RESTServiceBase, IFilesFoldersService
    {
        /// <summary>
        /// Each mapper converts one JSON "d" payload shape into its SP model. They are internal
        /// fields set in the constructor, so code in the same assembly can swap them.
        /// </summary>
        internal IMapper<JsonFile.D, SPFile> _fileMapper;
        internal IMapper<JsonFolder.D, SPFolder> _folderMapper;
        internal IMapper<JsonUser.D, SPUser> _userMapper;
        internal IMapper<JsonListItem.D, SPListItem> _itemMapper;
        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesFoldersService"/> class.
        /// </summary>
        public FilesFoldersService() : base()
        {
            _fileMapper = new SPFileMapper();
            _folderMapper = new SPFolderMapper();
            _userMapper = new SPUserMapper();
            _itemMapper = new SPListItemMapper();
        }

        /// <summary>
        /// Loads the folder from SharePoint.
        /// </summary>
        /// <param name="listItem">The current list item.</param>
        /// <returns>The folder.</returns>
        public SPFolder LoadFolder(SPListItem listItem)
        {
            _logger.Information("LoadFolder from SharePoint");
            // A FileSystemObjectType of 1 marks a folder item. Any other value, such as 0 for a
            // file, returns null without sending a request and leaves listItem.Folder as it was.
            if (listItem.FileSystemObjectType != 1)
            {
                _logger.Information("The FileSystemObjectType value ({0}) is not expected type, return null", listItem.FileSystemObjectType);
                return null;
            }

            // FolderUrl is used unchanged as the request path. The other folder methods instead
            // format an encoded server-relative URL into an API path.
            var request = new RestJsonRequest(listItem.FolderUrl);
            
            SPFolder folder = BuildFolder(
                SendRequest(request));
            
            if (folder != null)
            {
                folder.ListItem = listItem;
            }

            // This is assigned even when folder is null, so a failed load clears any folder that
            // was previously attached to the list item.
            listItem.Folder = folder;
            _logger.Information("Compete LoadFolder, return folder: {0}", folder != null ? folder.Name : "null");
            return folder;
        }

        /// <summary>
        /// Loads the file from SharePoint
        /// </summary>
        /// <param name="listItem">The current list item.</param>
        /// <returns>The file.</returns>
        public SPFile LoadFile(SPListItem listItem)
        {
            _logger.Information("LoadFile from SharePoint");
            // Only items of type 0 (files) are loaded here, mirroring LoadFolder's check for type
            // 1.
            if (listItem.FileSystemObjectType != 0)
            {
                _logger.Information("The FileSystemObjectType value ({0}) is not expected type, return null", listItem.FileSystemObjectType);
                return null;
            }

            // The expand argument asks for the Author and ModifiedBy user objects to be included,
            // so BuildFile can map both users from this single response.
            var request = new RestJsonRequest(listItem.FileUrl, 
                method: "GET",
                arguments: new[] { "expand=Author/Title,ModifiedBy/Title" });

            SPFile file = BuildFile(
                SendRequest(request));
            
            if (file != null)
            {
                file.ListItem = listItem;
            }

            // As in LoadFolder, a null result overwrites any previously attached file.
            listItem.File = file;
            _logger.Information("Compete LoadFile, return file: {0}", file != null ? file.Name : "null");
            return file;
        }

        /// <summary>
        /// For the current folder, this method will load the immediate parent folder based on ServerRelativeUrl information.
        /// </summary>
        /// <param name="currentFolder">The current folder.</param>
        public SPFolder LoadParentFolder(SPFolder currentFolder)
        {
            // A root folder is marked as its own parent. The request below still runs, and a
            // non-null result replaces this self-reference.
            if (currentFolder.IsRootFolder)
            {
                currentFolder.ParentFolder = currentFolder;
            }

            // The server-relative URL passes through EncodeDataForRESTRequest before it is placed
            // between the single quotes of the function argument.
            var request = new RestJsonRequest(string.Format("/_api/web/GetFolderByServerRelativeUrl('{0}')/parentfolder", EncodeDataForRESTRequest(currentFolder.ServerRelativeUrl)));

            // Only this method uses SendRequestWithRetry; the others send a single request.
            SPFolder folder = BuildFolder(
                SendRequestWithRetry(request));

            if (folder != null)
            {
                // ParentFolder is replaced only when a folder was built, so an empty response
                // keeps the previous value.
                currentFolder.ParentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Loads the root folder.
        /// </summary>
        /// <param name="currentList">The current list.</param>
        /// <returns></returns>
        public SPFolder LoadRootFolder(SPList currentList)
        {
            _logger.Information("LoadRootFolder from SharePoint");

            // The list's Id is formatted into the guid'...' literal, which identifies the list by
            // its GUID.
            var request = new RestJsonRequest(string.Format("/_api/web/lists(guid'{0}')/rootfolder", currentList.Id));

            SPFolder folder = BuildFolder(
                SendRequest(request));

            if (folder != null)
            {
                // RootFolder is assigned only on success, unlike LoadFolder and LoadFile, which
                // also store null results.
                currentList.RootFolder = folder;
            }
            _logger.Information("Compete LoadRootFolder, return folder: {0}", folder != null ? folder.Name : "null");
            return folder;
        }

        /// <summary>
        /// Loads the folder properties.
        /// </summary>
        /// <param name="currentFolder">The current folder.</param>
        public SPFolder LoadFolderProperties(SPFolder currentFolder)
        {
            _logger.Information("Load folder {0} properties from SharePoint.", currentFolder.Name);

            var request = new RestJsonRequest(string.Format("/_api/web/GetFolderByServerRelativeUrl('{0}')/properties", EncodeDataForRESTRequest(currentFolder.ServerRelativeUrl)));

            // No new folder is built here. Only the two timestamps are copied onto currentFolder,
            // and every other property is left untouched.
            UpdateFolderProperties(currentFolder,
                SendRequest(request));

            _logger.Information("Compete LoadFoderProperties, return folder: {0}.",currentFolder.Name);
            return currentFolder;
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="currentFolder">The current folder.</param>
        /// <returns></returns>
        public IEnumerable<SPFile> GetFiles(SPFolder currentFolder)
        {
            // ListItemAllFields is expanded so that BuildFiles can map and link each file's list
            // item. Author and ModifiedBy are expanded for the user mappers.
            var request = new RestJsonRequest(string.Format("/_api/web/GetFolderByServerRelativeUrl('{0}')/files", 
                EncodeDataForRESTRequest(currentFolder.ServerRelativeUrl)),
                method: "GET", 
                arguments: new[] { 
                    "expand=ListItemAllFields/EncodedAbsUrl,Author,ModifiedBy" 
                });

            // The request and deserialization run right away. Building the SPFile objects is
            // deferred until the caller enumerates the result, and each new enumeration maps fresh
            // objects.
            return BuildFiles(
                SendRequest(request));
        }

        /// <summary>
        /// Updates the folder properties.
        /// </summary>
        /// <param name="currentFolder">The current folder.</param>
        /// <param name="responseString">The response string.</param>
        private void UpdateFolderProperties(SPFolder currentFolder, string responseString)
        {
            // A null or empty response leaves the folder unchanged.
            if (string.IsNullOrEmpty(responseString))
            {
                return;
            }
            JsonFolderProperties jsonResult = Deserialize<JsonFolderProperties>(responseString);
            if (jsonResult != null && jsonResult.d != null)
            {
                // The vti_x005f_ names are how the properties endpoint encodes the underscore in
                // the vti_ property names. Only the creation and modification times are read.
                currentFolder.TimeCreated = jsonResult.d.vti_x005f_timecreated;
                currentFolder.TimeLastModified = jsonResult.d.vti_x005f_timelastmodified;
            }
        }

        /// <summary>
        /// Builds the folder.
        /// </summary>
        /// <param name="responseString">The response string.</param>
        /// <returns></returns>
        private SPFolder BuildFolder(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            var jsonFolder = Deserialize<JsonFolder>(responseString);
            return BuildFolder(jsonFolder);
        }

        /// <summary>
        /// Builds the folder.
        /// </summary>
        /// <param name="jsonFolder">The json folder.</param>
        /// <returns></returns>
        private SPFolder BuildFolder(JsonFolder jsonFolder)
        {
            // Only a missing JsonFolder yields null here. A present wrapper with a null d is
            // passed to the mapper as it is.
            return jsonFolder == null
                ? null
                : _folderMapper.Map(jsonFolder.d);
        }

        /// <summary>
        /// Builds the file.
        /// </summary>
        /// <param name="responseString">The response string.</param>
        /// <returns></returns>
        private SPFile BuildFile(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            var jsonFile = Deserialize<JsonFile>(responseString);
            return BuildFile(jsonFile);
        }

        /// <summary>
        /// Builds the file.
        /// </summary>
        /// <param name="jsonFile">The json file.</param>
        /// <returns></returns>
        private SPFile BuildFile(JsonFile jsonFile)
        {
            // This unwraps the d payload, so the single-file response and the entries of a file
            // collection share the overload below.
            return jsonFile == null
                ? null
                : BuildFile(jsonFile.d);
        }

        /// <summary>
        /// Builds the file.
        /// </summary>
        /// <param name="jsonFile">The json file.</param>
        /// <returns></returns>
        private SPFile BuildFile(JsonFile.D jsonFile)
        {
            // The file itself is mapped first. If that gives null, the user mapping is skipped,
            // because there is no file to attach the users to.
            var file = _fileMapper.Map(jsonFile);
            if (file == null)
            {
                return file;
            }

            // The users come from the expanded Author and ModifiedBy objects in the same payload.
            file.Author = _userMapper.Map(jsonFile.Author);
            file.ModifiedBy = _userMapper.Map(jsonFile.ModifiedBy);
            return file;
        }

        /// <summary>
        /// Builds the files.
        /// </summary>
        /// <param name="responseString">The response string.</param>
        /// <returns></returns>
        private IEnumerable<SPFile> BuildFiles(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                // An empty response gives an empty sequence, so callers can enumerate without
                // checking for null.
                return Enumerable.Empty<SPFile>();
            }

            var jsonResult = Deserialize<JsonFileCollection>(responseString);
            return BuildFiles(jsonResult);
        }

        /// <summary>
        /// Builds the files.
        /// </summary>
        /// <param name="jsonResult">The json result.</param>
        /// <returns></returns>
        private IEnumerable<SPFile> BuildFiles(JsonFileCollection jsonResult)
        {
            // yield break ends the iterator at once, so a null collection also enumerates as
            // empty.
            if (jsonResult == null)
            {
                yield break;
            }
            foreach (var jsonFile in jsonResult.d.results)
            {
                SPFile file = BuildFile(jsonFile);
                // A list item is attached only when it maps successfully and is a file (type 0).
                // The file and list item are then linked in both directions. Otherwise
                // file.ListItem stays unset.
                SPListItem listItem = _itemMapper.Map(jsonFile.ListItemAllFields);
                if (listItem != null && listItem.FileSystemObjectType == 0)
                {
                    file.ListItem = listItem;
                    listItem.File = file;
                }
                // Each file is yielded as soon as it is built.
                yield return file;
            }
        }
    }
}
