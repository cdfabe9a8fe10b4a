namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Model of a single view reply in the verbose OData JSON shape, with the fields under "d".
    /// </summary>
    public class JsonView
    {
        public D d { get; set; }

        public class D
        {
            public bool Hidden { get; set; }
            public string Id { get; set; }
            public string Title { get; set; }
            public string ListViewXml { get; set; }
            public string ViewQuery { get; set; }
            public bool IncludeRootFolder { get; set; }
            public int Scope { get; set; }
        }
    }
}
