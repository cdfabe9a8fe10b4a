/*
 * Maps the OData verbose JSON for a SharePoint file, whose payload sits under the d key. The
 * nested D class carries the file's fields; it is the element type of JsonFileCollection and the
 * base class of File. Navigation properties such as Versions or CheckedOutByUser hold only a
 * deferred link. Author, ModifiedBy and ListItemAllFields inherit data classes, so when they are
 * expanded, their fields are filled as well.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using EPiServer.ConnectForSharePoint.Rest.Wrappers.Converters;
using System;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonFile
    {
        public D d { get; set; }

        public class D
        {
            public __Metadata __metadata { get; set; }
            public string CheckInComment { get; set; }
            public string CheckOutType { get; set; }
            public string ContentTag { get; set; }
            public int CustomizedPageStatus { get; set; }
            public string ETag { get; set; }
            public bool Exists { get; set; }
            public bool IrmEnabled { get; set; }
            /// <summary>
            /// A long, so a file length above int.MaxValue fits too.
            /// </summary>
            public long Length { get; set; }
            public int Level { get; set; }
            public int MajorVersion { get; set; }
            public int MinorVersion { get; set; }
            public string Name { get; set; }
            public string ServerRelativeUrl { get; set; }
            public DateTime TimeCreated { get; set; }
            public DateTime TimeLastModified { get; set; }
            public string Title { get; set; }
            public string UIVersionLabel { get; set; }
            public string UniqueId { get; set; }

            /// <summary>
            /// Both linking properties are deserialized through
            /// SingleOrArrayConverter&lt;string&gt; instead of the default collection handling.
            /// </summary>
            [JsonConverter(typeof(SingleOrArrayConverter<string>))]
            public IEnumerable<string> LinkingUri { get; set; }

            [JsonConverter(typeof(SingleOrArrayConverter<string>))]
            public IEnumerable<string> LinkingUrl { get; set; }

            public Author Author { get; set; }
            public Checkedoutbyuser CheckedOutByUser { get; set; }
            public Listitemallfields ListItemAllFields { get; set; }
            public Lockedbyuser LockedByUser { get; set; }
            public Modifiedby ModifiedBy { get; set; }
            public Versions Versions { get; set; }
        }
    }
}
