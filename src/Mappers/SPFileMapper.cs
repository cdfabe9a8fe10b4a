/*
 * Turns the REST JSON file shape D into an SPFile, treating a null source or one with no
 * ServerRelativeUrl as no file and returning null.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonFile;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPFileMapper : IMapper<D, SPFile>
    {
        public SPFile Map(D source)
        {
            // An empty ServerRelativeUrl also yields null, so MapList can yield null entries for
            // such inputs.
            if (source == null || string.IsNullOrEmpty(source.ServerRelativeUrl))
                return null;

            return new SPFile()
            {
                Exists = source.Exists,
                Length = source.Length,
                Level = source.Level,
                Name = source.Name,
                TimeCreated = source.TimeCreated,
                TimeLastModified = source.TimeLastModified,
                Title = source.Title,
                ServerRelativeUrl = source.ServerRelativeUrl
            };
        }

        public IEnumerable<SPFile> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
