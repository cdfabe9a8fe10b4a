namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Model of a single user reply in the verbose OData JSON shape, with the fields under "d".
    /// </summary>
    public class JsonUser
    {
        public D d { get; set; }

        public class D
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string Email { get; set; }
        }
    }
}
