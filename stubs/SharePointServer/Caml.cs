// Stand-in for a SharePoint site, written from the add-on's calls: the CAML query of getitems.
// ListsViewsService and FileStreamService post a view's ListViewXml, changed in place: a Scope
// attribute added to <View ...> (RecursiveAll), a Where clause put into <Query> (one item by ID),
// joined with And to the view's own Where when it has one. The query is read here: Scope, one
// Where (Eq on ID, Title, FSObjType or a list field, And), OrderBy (ID or FileLeafRef, as the
// site's views order) and RowLimit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SharePointStandIn
{
    internal sealed class CamlQuery
    {
        private Func<SiteItem, bool> _where = i => true;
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
                var where = q.Elements("Where").ToList();
                if (where.Count > 1)
                    throw new FormatException("A CAML Query holds one Where element.");
                if (where.Count == 1)
                    query._where = Condition(where[0].Elements().Single());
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

        private static Func<SiteItem, bool> Condition(XElement condition)
        {
            if (condition.Name == "And")
            {
                var both = condition.Elements().Select(Condition).ToList();
                if (both.Count != 2)
                    throw new FormatException("CAML And takes two conditions: " + condition);
                return i => both[0](i) && both[1](i);
            }
            var field = (string)condition.Element("FieldRef")?.Attribute("Name");
            var value = condition.Element("Value")?.Value;
            if (condition.Name != "Eq" || field == null || value == null)
                throw new FormatException("CAML condition not supported: " + condition);
            return i => value == FieldValue(i, field);
        }

        private static string FieldValue(SiteItem item, string field)
        {
            switch (field)
            {
                case "ID": return item.Id.ToString();
                case "Title": return item.Title;
                case "FSObjType": return item.IsFolder ? "1" : "0";
                default: return (string)item.Custom[field];
            }
        }

        public IEnumerable<SiteItem> Apply(IEnumerable<SiteItem> items)
        {
            var matching = items.Where(_where);
            var result = _byName
                ? matching.OrderBy(i => i.Name.ToLowerInvariant(), StringComparer.Ordinal).ThenBy(i => i.Id)
                : matching.OrderBy(i => i.Id);
            return RowLimit.HasValue ? result.Take(RowLimit.Value) : result;
        }
    }
}
