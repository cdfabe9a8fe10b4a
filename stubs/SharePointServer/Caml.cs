// Stand-in for a SharePoint site, written from the add-on's calls: the CAML query of getitems.
// ListsViewsService and FileStreamService post a view's ListViewXml, changed in place: a Scope
// attribute added to <View ...> (RecursiveAll), a Where clause put into <Query> (folders by
// ContentTypeId 0x0120, or one item by ID). The query is read here: Scope, Where (And/Or, Eq, Neq,
// Gt, Geq, Lt, Leq, BeginsWith, Contains, IsNull, IsNotNull, In), OrderBy and RowLimit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SharePointStandIn
{
    internal sealed class CamlQuery
    {
        private readonly List<XElement> _where = new List<XElement>();
        private readonly List<KeyValuePair<string, bool>> _orderBy = new List<KeyValuePair<string, bool>>();

        public string Scope { get; private set; } = string.Empty;
        public int? RowLimit { get; private set; }

        public static CamlQuery Parse(string viewXml)
        {
            var query = new CamlQuery();
            if (string.IsNullOrWhiteSpace(viewXml))
                return query;

            var view = XElement.Parse(DropRepeatedAttributes(viewXml.Trim()));
            if (view.Name.LocalName != "View")
                view = new XElement("View", view);

            query.Scope = (string)view.Attribute("Scope") ?? string.Empty;
            var q = view.Elements().FirstOrDefault(e => e.Name.LocalName == "Query");
            if (q != null)
            {
                // A Where added in front of the view's own Where gives two; both must hold.
                query._where.AddRange(q.Elements().Where(e => e.Name.LocalName == "Where").SelectMany(w => w.Elements()));
                var orderBy = q.Elements().FirstOrDefault(e => e.Name.LocalName == "OrderBy");
                if (orderBy != null)
                {
                    foreach (var field in orderBy.Elements().Where(e => e.Name.LocalName == "FieldRef"))
                        query._orderBy.Add(new KeyValuePair<string, bool>((string)field.Attribute("Name"),
                            !string.Equals((string)field.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)));
                }
            }

            var rowLimit = view.Elements().FirstOrDefault(e => e.Name.LocalName == "RowLimit");
            if (rowLimit != null && int.TryParse(rowLimit.Value.Trim(), out var limit) && limit > 0)
                query.RowLimit = limit;
            return query;
        }

        public IEnumerable<SiteItem> Apply(IEnumerable<SiteItem> items)
        {
            var matching = items.Where(i => _where.All(condition => Matches(condition, i)));
            IOrderedEnumerable<SiteItem> ordered = null;
            foreach (var order in _orderBy)
            {
                var name = order.Key;
                Func<SiteItem, IComparable> key = i => SortKey(i, name);
                ordered = ordered == null
                    ? (order.Value ? matching.OrderBy(key) : matching.OrderByDescending(key))
                    : (order.Value ? ordered.ThenBy(key) : ordered.ThenByDescending(key));
            }
            var result = ordered == null ? matching.OrderBy(i => i.Id) : ordered.ThenBy(i => i.Id);
            return RowLimit.HasValue ? result.Take(RowLimit.Value) : result;
        }

        private static IComparable SortKey(SiteItem item, string field)
        {
            var text = item.FieldText(field) ?? string.Empty;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && field != "Title" && field != "FileLeafRef")
                return new SortValue(number, null);
            return new SortValue(0, text.ToLowerInvariant());
        }

        private sealed class SortValue : IComparable
        {
            private readonly double _number;
            private readonly string _text;

            public SortValue(double number, string text)
            {
                _number = number;
                _text = text;
            }

            public int CompareTo(object obj)
            {
                var other = (SortValue)obj;
                if (_text == null && other._text == null)
                    return _number.CompareTo(other._number);
                return string.CompareOrdinal(_text ?? _number.ToString(CultureInfo.InvariantCulture), other._text ?? other._number.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static bool Matches(XElement condition, SiteItem item)
        {
            var op = condition.Name.LocalName;
            var children = condition.Elements().ToList();
            switch (op)
            {
                case "And": return children.All(c => Matches(c, item));
                case "Or": return children.Any(c => Matches(c, item));
            }

            var fieldRef = children.FirstOrDefault(e => e.Name.LocalName == "FieldRef");
            if (fieldRef == null)
                throw new FormatException("CAML " + op + " without FieldRef");
            var actual = item.FieldText((string)fieldRef.Attribute("Name") ?? string.Empty);

            if (op == "IsNull")
                return string.IsNullOrEmpty(actual);
            if (op == "IsNotNull")
                return !string.IsNullOrEmpty(actual);

            if (op == "In")
            {
                var values = children.FirstOrDefault(e => e.Name.LocalName == "Values");
                return values != null && values.Elements().Any(v => Compare(actual, v.Value, (string)v.Attribute("Type")) == 0);
            }

            var valueElement = children.FirstOrDefault(e => e.Name.LocalName == "Value");
            if (valueElement == null)
                throw new FormatException("CAML " + op + " without Value");
            var expected = valueElement.Value;
            var type = (string)valueElement.Attribute("Type");

            switch (op)
            {
                case "Eq": return actual != null && Compare(actual, expected, type) == 0;
                case "Neq": return actual == null || Compare(actual, expected, type) != 0;
                case "Gt": return actual != null && Compare(actual, expected, type) > 0;
                case "Geq": return actual != null && Compare(actual, expected, type) >= 0;
                case "Lt": return actual != null && Compare(actual, expected, type) < 0;
                case "Leq": return actual != null && Compare(actual, expected, type) <= 0;
                case "BeginsWith": return actual != null && actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual != null && actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                default: throw new FormatException("CAML operator not supported: " + op);
            }
        }

        private static int Compare(string actual, string expected, string type)
        {
            switch ((type ?? "Text").ToLowerInvariant())
            {
                case "integer":
                case "counter":
                case "lookup":
                case "number":
                case "currency":
                    if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                        double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                        return a.CompareTo(b);
                    break;
                case "datetime":
                    if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var x) &&
                        DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var y))
                        return x.CompareTo(y);
                    break;
                case "boolean":
                    return Bool(actual).CompareTo(Bool(expected));
            }
            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Bool(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The add-on puts Scope="RecursiveAll" right after "&lt;View " even when the view has a Scope
        /// already; the first attribute of a name is kept, as the inserted one is the one meant.
        /// </summary>
        private static string DropRepeatedAttributes(string xml)
        {
            return Regex.Replace(xml, @"<[A-Za-z][^<>]*>", tag =>
            {
                var seen = new HashSet<string>();
                return Regex.Replace(tag.Value, @"\s([A-Za-z_:][\w:.-]*)\s*=\s*(""[^""]*""|'[^']*')", attribute =>
                    seen.Add(attribute.Groups[1].Value) ? attribute.Value : string.Empty);
            });
        }
    }
}
