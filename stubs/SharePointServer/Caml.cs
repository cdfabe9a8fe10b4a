// Stand-in for a SharePoint site, written from the add-on's calls: the CAML query of getitems.
// ListsViewsService and FileStreamService post a view's ListViewXml, changed in place: a Scope
// attribute added to <View ...> (RecursiveAll), a Where clause put into <Query> (one item by ID).
// The query is read here: Scope, Where (Eq on ID), OrderBy (ID or FileLeafRef, as the site's views
// order) and RowLimit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SharePointStandIn
{
    internal sealed class CamlQuery
    {
        private int? _id;
        private bool _byName;

        public bool RecursiveAll { get; private set; }
        public int? RowLimit { get; private set; }

        public static CamlQuery Parse(string viewXml)
        {
            var query = new CamlQuery();
            var view = XElement.Parse(viewXml.Trim());

            var scope = (string)view.Attribute("Scope");
            if (scope != null && scope != "RecursiveAll")
                throw new FormatException("CAML scope not supported: " + scope);
            query.RecursiveAll = scope != null;
            var q = view.Element("Query");
            if (q != null)
            {
                foreach (var condition in q.Elements("Where").Elements())
                {
                    if (condition.Name != "Eq" || (string)condition.Element("FieldRef")?.Attribute("Name") != "ID" ||
                        !int.TryParse(condition.Element("Value")?.Value, out var id))
                        throw new FormatException("CAML condition not supported: " + condition);
                    query._id = id;
                }
                foreach (var field in q.Elements("OrderBy").Elements("FieldRef"))
                {
                    var name = (string)field.Attribute("Name");
                    if (name != "ID" && name != "FileLeafRef")
                        throw new FormatException("CAML order not supported: " + name);
                    query._byName = name == "FileLeafRef";
                }
            }

            var rowLimit = view.Element("RowLimit");
            if (rowLimit != null && int.TryParse(rowLimit.Value.Trim(), out var limit) && limit > 0)
                query.RowLimit = limit;
            return query;
        }

        public IEnumerable<SiteItem> Apply(IEnumerable<SiteItem> items)
        {
            var matching = items.Where(i => _id == null || i.Id == _id);
            var result = _byName
                ? matching.OrderBy(i => i.Name.ToLowerInvariant(), StringComparer.Ordinal).ThenBy(i => i.Id)
                : matching.OrderBy(i => i.Id);
            return RowLimit.HasValue ? result.Take(RowLimit.Value) : result;
        }
    }
}
