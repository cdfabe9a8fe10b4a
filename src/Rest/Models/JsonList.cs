using System;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Model of a single list reply in the verbose OData JSON shape, with the fields under "d".
    /// </summary>
    public class JsonList
    {
        public D d { get; set; }

        public class D
        {
            public int BaseTemplate { get; set; }
            public int BaseType { get; set; }
            public DateTime Created { get; set; }
            public string Description { get; set; }
            public bool Hidden { get; set; }
            public string Id { get; set; }
            public int ItemCount { get; set; }
            public DateTime LastItemDeletedDate { get; set; }
            public DateTime LastItemModifiedDate { get; set; }
            public string Title { get; set; }

            /// <summary>
            /// Views and RootFolder carry data only when the request expanded them.
            /// </summary>
            public JsonViewCollection.D Views { get; set; }
            public Folder RootFolder { get; set; }
        }
    }
}
