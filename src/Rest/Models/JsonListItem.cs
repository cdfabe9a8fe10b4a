using System;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Model of a single list item reply in the verbose OData JSON shape, with the fields under "d".
    /// </summary>
    public class JsonListItem
    {
        public D d { get; set; }

        public class D
        {
            public __Metadata __metadata { get; set; }
            public int Id { get; set; }
            public string GUID { get; set; }
            public DateTime Created { get; set; }
            public DateTime Modified { get; set; }
            /// <summary>
            /// 0 for a file, 1 for a folder.
            /// </summary>
            public int FileSystemObjectType { get; set; }
            public string Title { get; set; }
            public string EncodedAbsUrl { get; set; }
            public bool? VideoSetShowDownloadLink { get; set; }
            public bool? VideoSetShowEmbedLink { get; set; }

            /// <summary>
            /// File and Folder carry data only when the request expanded them; otherwise they hold
            /// a __deferred link and no ServerRelativeUrl.
            /// </summary>
            public File File { get; set; }
            public Folder Folder { get; set; }
        }
    }
}
