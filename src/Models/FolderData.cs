using System.Collections.Generic;
using System.Linq;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using System;

namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// This class is used to write out the folder object to the database store.
    /// </summary>
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true, StoreName = "SPFolderMappings")]
    public class FolderData : IDynamicData
    {
        /// <summary>
        /// Static and shared by every instance; the internal constructor overwrites it for all
        /// FolderData, not just one.
        /// </summary>
        private static DynamicDataStoreFactory ddsf;

        #region Properties

        public Identity Id { get; set; }

        public int RefId { get; set; }

        public Guid FolderGuid { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        #endregion

        #region Private methods

        protected void Initialize()
        {
            Id = Identity.NewIdentity(Guid.NewGuid());
            // -1 and Guid.Empty mark a mapping not yet linked, which is also what the GetFolder
            // lookups return on no match.
            RefId = -1;
            FolderGuid = Guid.Empty;
            Created = DateTime.Now;
            Modified = DateTime.Now;
            // Only set when still null, so a factory injected through the internal constructor
            // survives later default construction.
            if (ddsf == null)
            {
                ddsf = DynamicDataStoreFactory.Instance;
            }
        }

        /// <summary>
        /// Creates a new instance of FolderData, used solely for mocking purposes
        /// </summary>
        internal FolderData(DynamicDataStoreFactory factory)
        {
            // Skips Initialize, so Id, RefId and dates keep their type defaults.
            ddsf = factory;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for the FolderData object
        /// </summary>
        public FolderData()
        {
            Initialize();
        }

        /// <summary>
        /// Constructor used to initialize the Folder object.
        /// </summary>
        public FolderData(int refId, Guid folderGuid, DateTime created, DateTime modified)
        {
            Initialize();
            RefId = refId;
            FolderGuid = folderGuid;
            Created = created;
            Modified = modified;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Saving with the same Id updates the stored row; each new instance gets a fresh Id, so
        /// saving one for an existing RefId adds a duplicate.
        /// </summary>
        public void Save()
        {
            var dds = ddsf.CreateStore(typeof(FolderData));
            dds.Save(this);
        }

        /// <summary>
        /// Static, yet it needs ddsf to be set by an earlier instance construction.
        /// </summary>
        public static void Delete(FolderData folderData)
        {
            var dds = ddsf.CreateStore(typeof(FolderData));
            dds.Delete(folderData.Id);
        }

        /// <summary>
        /// This class returns a FolderData object that has the passed in refId.  If the refId is not present, 
        /// this method returns a FolderData object with all default values.
        /// </summary>
        /// <param name="refId">This is the unique id used by EPiServer to reference items.</param>
        /// <returns>The FolderData object related to the refId parameters.</returns>
        public virtual FolderData GetFolder(int refId)
        {
            // Filters the whole store in memory; with duplicate RefIds the first stored match
            // wins.
            var folders = GetFolders().Where(x => x.RefId == refId);
            if (folders == null || folders.Count() == 0)
            {
                // A no-match result is a fresh unsaved object with RefId -1, never null; callers
                // test RefId or FolderGuid.
                return new FolderData();
            }
            var folderStore = folders.ToList();
            return folderStore.First();
        }

        /// <summary>
        /// This class returns a FolderData object that has the passed in SharePoint folder GUID.  If the GUID is not present, 
        /// this method returns a FolderData object with all default values.
        /// </summary>
        /// <param name="folderGuid">This is the SharePoint Guid for a SharePoint folder.</param>
        /// <returns>The FolderData object related to the refId parameters.</returns>
        public FolderData GetFolder(Guid folderGuid)
        {
            // Guid.Empty as input matches rows still holding the default folder GUID.
            var folders = GetFolders().Where(x => x.FolderGuid == folderGuid);
            if (folders == null || folders.Count() == 0)
            {
                return new FolderData();
            }
            var folderStore = folders.ToList();
            return folderStore.First();
        }

        /// <summary>
        /// This class returns an IEnumerable of FolderData objects that represent internal EPiServer CMS folders 
        /// mapped to Sharepoint folders.
        /// </summary>
        /// <returns>FolderData object(s) representing internal EPiServer CMS folders mapped to Sharepoint folders.</returns>
        public IEnumerable<FolderData> GetFolders()
        {
            var dds = ddsf.CreateStore(typeof(FolderData));

            return dds.Items<FolderData>();
        }

        #endregion
    }
}
