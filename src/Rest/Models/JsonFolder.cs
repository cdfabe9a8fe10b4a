/*
 * Maps the OData verbose JSON for a folder under d. The nested D is the element type of
 * JsonFolderCollection and the base class of Folder. Only ListItemAllFields can carry data beyond
 * a deferred link, because Listitemallfields inherits JsonListItem.D.
 */
using System;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonFolder
    {
        public D d { get; set; }

        public class D
        {
            public __Metadata __metadata { get; set; }
            public Files Files { get; set; }
            public Listitemallfields ListItemAllFields { get; set; }
            public Parentfolder ParentFolder { get; set; }
            public Properties Properties { get; set; }
            public Folders Folders { get; set; }
            public int ItemCount { get; set; }
            public string Name { get; set; }
            public string ServerRelativeUrl { get; set; }
            public DateTime TimeCreated { get; set; }
            public DateTime TimeLastModified { get; set; }
            public string WelcomePage { get; set; }
            public string UniqueId { get; set; }
        }
    }
}
