using EPiServer.ConnectForSharePoint.Models;
using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// Helper service for sending messages to sync-library when editors update SharePoint Library's list ids, or root folder paths via UI
    /// </summary>
    public interface ISharePointMessageHelper
    {
        /// <summary>
        /// Raises message to process the start of sync for the specified list ids
        /// </summary>
        /// <param name="listids">Comma-separated list of list ids of this configuration.</param>
        /// <param name="splists">The list of <see cref="T:EPiServer.ConnectForSharePoint.Models.SPList"/> objects </param>
        void BeginProcessing(string listids, IEnumerable<SPList> splists);

        /// <summary>
        /// Raises message to process the delete of existing RootFolders in the library for the specified list settings.
        /// </summary>
        /// <param name="splists">The list of <see cref="T:EPiServer.ConnectForSharePoint.Models.SPList"/> objects</param>
        /// <param name="listids">Optional list of ids of <see cref="T:EPiServer.ConnectForSharePoint.Models.SPList"/> objects to process.</param>
        void QueueRootFoldersForDelete(IEnumerable<SPList> splists, IEnumerable<string> listids = null);
    }
}
