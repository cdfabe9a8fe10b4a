using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    /// <summary>
    /// Reads SharePoint folders and the files in them.
    /// </summary>
    public interface IFilesFoldersService
    {
        /// <summary>
        /// Loads the immediate parent of a folder and sets it as the folder's ParentFolder.
        /// </summary>
        SPFolder LoadParentFolder(SPFolder currentFolder);

        /// <summary>
        /// Loads the created and modified times of a folder from its properties.
        /// </summary>
        SPFolder LoadFolderProperties(SPFolder currentFolder);

        /// <summary>
        /// Gets the files of a folder, each linked to its list item.
        /// </summary>
        IEnumerable<SPFile> GetFiles(SPFolder currentFolder);
    }
}
