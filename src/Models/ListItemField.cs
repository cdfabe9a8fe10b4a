namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// One field of a list item as it is shown: the field's title, its value as text, and for a
    /// link field its URL and description.
    /// </summary>
    public class ListItemField
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Url { get; set; }

        public string Description { get; set; }
    }
}
