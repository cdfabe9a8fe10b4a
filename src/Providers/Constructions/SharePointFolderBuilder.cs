using System;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Validator;

namespace EPiServer.ConnectForSharePoint.Providers.Constructions
{
    /// <summary>
    /// FolderBuilder by default (default server contend provider setting) usually builds container, unsortedfolder, and contentfolder.
    /// The built content folder has the view name as the content name.
    /// </summary>
    [ServiceConfiguration(typeof(ISharePointDataBuilder))]
    public class SharePointFolderBuilder : SharePointDataBuilder<ContentFolder>
    {
        public override IContent Build(IContent content, ContentReference contentLink, ContentReference parentLink, IModelWrapper modelWrapper)
        {
            content.ThrowIfNull("content");
            modelWrapper.ThrowIfNull("modelWrapper");

            // Content folder is Basic content
            var basicContent = content as BasicContent;
            if (basicContent != null)
            {
                // Folders carry no server dates, so each build stamps them with the current local
                // time.
                basicContent.Created = basicContent.Changed = basicContent.Saved = DateTime.Now;
            }

            // This check is always true, because a null wrapper already threw above.
            if (modelWrapper != null)
            {
                if (modelWrapper.ListItem != null)
                    content.Name = modelWrapper.ListItem.DisplayName;
                else
                    content.Name = string.Format("{0} - {1}", modelWrapper.List.Title, modelWrapper.View.Title);

                var contentFolder = content as ContentFolder;
                if (contentFolder != null)
                {
                    // The route segment follows the display name with URL special characters
                    // removed.
                    contentFolder.RouteSegment = WebHelper.StripUrlSpecialCharacters(content.Name);
                }                
            }

            return content;
        }
    }
}
