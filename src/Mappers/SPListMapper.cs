/*
 * Maps the REST JSON list shape D to an SPList, copying its template, type, dates and counts and
 * parsing Id into a Guid; Views is not filled here.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonList;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPListMapper : IMapper<D, SPList>
    {
        public SPList Map(D source)
        {
            return new SPList()
            {
                BaseTemplate = source.BaseTemplate,
                BaseType = source.BaseType,
                Created = source.Created,
                Description = source.Description,
                Hidden = source.Hidden,
                Id = System.Guid.Parse(source.Id),
                ItemCount = source.ItemCount,
                LastItemDeletedDate = source.LastItemDeletedDate,
                LastItemModifiedDate = source.LastItemModifiedDate,
                Title = source.Title
            };
        }

        public IEnumerable<SPList> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
