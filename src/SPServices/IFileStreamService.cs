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

        /// <summary>
        /// Gets the bytes, or the thumbnail, of the file behind a SharePoint blob id.
        /// </summary>
        /// <param name="blobId">The blob id; its container is the guid of the mapped content.</param>
        /// <param name="isThumbnail">Whether the thumbnail is wanted.</param>
        /// <returns>The <see cref="Stream"/>; empty when the file cannot be found.</returns>
        Stream GetFileStream(Uri blobId, bool isThumbnail);

        /// <summary>
        /// Gets the bytes, or the thumbnail, of a list item's file.
        /// </summary>
        /// <param name="listItem">The list item.</param>
        /// <param name="contentLink">The content the file is mapped to.</param>
        /// <param name="isThumbnail">Whether the thumbnail is wanted.</param>
        /// <returns>The <see cref="Stream"/>; empty when the file cannot be found.</returns>
        Stream GetFileStream(SPListItem listItem, EPiServer.Core.ContentReference contentLink, bool isThumbnail);
        
    }
}
