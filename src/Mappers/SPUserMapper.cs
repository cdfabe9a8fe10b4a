/*
 * Converts a REST JSON user into an SPUser holding only title, ID and email; a null source maps to
 * null, so MapList yields null for null array entries.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonUser;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPUserMapper : IMapper<D, SPUser>
    {
        public SPUser Map(D source)
        {
            if (source == null)
                return null;

            return new SPUser()
            {
                Title = source.Title,
                Id = source.Id,
                Email = source.Email,
            };
        }

        public IEnumerable<SPUser> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
