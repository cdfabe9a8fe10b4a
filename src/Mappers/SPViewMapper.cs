/*
 * Maps a REST JSON view to an SPListView and parses its Id into a Guid; the Hidden flag copied
 * here is what GetListViewPairs uses to drop views.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonView;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPViewMapper : IMapper<D, SPListView>
    {
        public SPListView Map(D source)
        {
            return new SPListView()
            {
                Hidden = source.Hidden,
                Id = System.Guid.Parse(source.Id),
                Title = source.Title,
                ListViewXml = source.ListViewXml,
                ViewQuery = source.ViewQuery,
                IncludeRootFolder = source.IncludeRootFolder,
                Scope = source.Scope
            };
        }

        public IEnumerable<SPListView> MapList(D[] source)
        {
            return source.Select(jsData => Map(jsData));
        }
    }
}
