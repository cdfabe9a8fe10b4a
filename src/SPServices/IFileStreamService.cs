using System;
using System.IO;
using System.Linq;

using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    /// <summary>
    /// Defines a contract for downloading files from sharepoint to a stream.
    /// </summary>
    public interface IFileStreamService
    {
        /// <summary>
        /// Returns a stream of a file from the client soap server.
        /// </summary>
        /// <param name="relativeUrl">
        /// The relative url.
        /// </param>
        /// <returns>
        /// The <see cref="Stream"/>.
        /// </returns>
        Stream GetFileSteam(string relativeUrl);

        /// <summary>
        /// Gets the file relative url.
        /// </summary>
        /// <param name="listItem">
        /// The list item.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        string GetFileRelativeUrl(SPListItem listItem);

        /// <summary>
        /// Gets the list item json data.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>System.String.</returns>
        string GetListItemJsonData(SPListItem item);
        
    }
}
