using EPiServer.Core;
using System;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// Finds folders and media in the content tree
    /// </summary>
    public interface IContentProviderHelper
    {
        /// <summary>
        /// The find folders.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="startRef">
        /// The folder reference.
        /// </param>
        /// <returns>
        /// The <see cref="ContentReference"/>.
        /// </returns>
        ContentReference FindRecursiveFolders(string name, ContentReference startRef);

        /// <summary>
        /// Find Media in a specific Folder
        /// </summary>
        /// <param name="SPItemGuid">SharePoint Item Guid</param>
        /// <param name="folderRef">Folder Reference to find the media in</param>
        /// <returns>content reference</returns>
        ContentReference FindMediaInFolder(Guid SPItemGuid, ContentReference folderRef);
    }
}
