// Stand-in for a SharePoint site, written from the add-on's calls: the odata=verbose reply shape.
// One object comes as {"d":{...}}, a collection as {"d":{"results":[...]}}; every entity carries
// "__metadata" {id, uri, type}; a navigation property comes only when $expand names it; $select
// keeps only the properties named ("File/Name" selects inside an expanded File).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    /// <summary>What $select and $expand ask of one level of the reply.</summary>
    internal sealed class Shape
    {
        /// <summary>Selected properties; null means all.</summary>
        public HashSet<string> Select;
        /// <summary>Properties an expand path names below an expanded property ("Views/Id" names Id).</summary>
        public readonly HashSet<string> Named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Shape> Expand = new Dictionary<string, Shape>(StringComparer.OrdinalIgnoreCase);

        public static readonly Shape All = new Shape();

        public static Shape Parse(string select, string expand)
        {
            var shape = new Shape();
            foreach (var path in Split(expand))
            {
                var parts = path.Split('/');
                var level = shape;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i == parts.Length - 1 && i > 0)
                    {
                        level.Named.Add(parts[i]);
                        break;
                    }
                    if (!level.Expand.TryGetValue(parts[i], out var next))
                        level.Expand[parts[i]] = next = new Shape();
                    level = next;
                }
            }

            var selected = Split(select).ToList();
            if (selected.Count > 0 && !selected.Contains("*"))
            {
                shape.Select = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in selected)
                {
                    var parts = path.Split('/');
                    shape.Select.Add(parts[0]);
                    if (parts.Length > 1 && shape.Expand.TryGetValue(parts[0], out var sub))
                    {
                        if (sub.Select == null)
                            sub.Select = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        sub.Select.Add(parts[1]);
                    }
                }
            }
            return shape;
        }

        private static IEnumerable<string> Split(string value)
        {
            return (value ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }
    }

    /// <summary>Builds one entity in the verbose shape, keeping the order properties are added in.</summary>
    internal sealed class Entity
    {
        private readonly Shape _shape;

        public Entity(Shape shape, string baseUrl, string id, string type)
        {
            _shape = shape ?? Shape.All;
            var metadata = new JObject();
            if (id != null)
            {
                metadata["id"] = id;
                metadata["uri"] = baseUrl + "/_api/" + Json.Escape(id);
            }
            metadata["type"] = type;
            Value["__metadata"] = metadata;
        }

        public JObject Value { get; } = new JObject();

        public bool Selected(string name)
        {
            return _shape.Select == null || _shape.Select.Contains(name);
        }

        /// <summary>A property SharePoint returns by default.</summary>
        public Entity Add(string name, object value)
        {
            if (Selected(name))
                Value[name] = Json.Token(value);
            return this;
        }

        /// <summary>A property SharePoint returns only when $select (or an expand path) names it.</summary>
        public Entity AddIfNamed(string name, object value)
        {
            if ((_shape.Select != null && _shape.Select.Contains(name)) || _shape.Named.Contains(name))
                Value[name] = Json.Token(value);
            return this;
        }

        /// <summary>A navigation property, there when $expand names it.</summary>
        public Entity Nav(string name, Func<Shape, JToken> expand)
        {
            if (_shape.Expand.TryGetValue(name, out var sub))
                Value[name] = expand(sub) ?? JValue.CreateNull();
            return this;
        }
    }

    internal static class Json
    {
        /// <summary>Percent-encodes what may not stand in a URL path as it is (spaces, '%', '#', '?', non-ASCII).</summary>
        public static string Escape(string path)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(path))
            {
                var c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || "-._~/:'()!*,;=@$&+".IndexOf(c) >= 0))
                    sb.Append(c);
                else
                    sb.AppendFormat("%{0:X2}", b);
            }
            return sb.ToString();
        }

        public static string Date(DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static JToken Token(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case JToken token: return token.DeepClone();
                case DateTime date: return new JValue(Date(date));
                case Guid guid: return new JValue(guid.ToString());
                default: return new JValue(value);
            }
        }

        public static JObject One(JToken entity)
        {
            return new JObject { ["d"] = entity };
        }

        public static JObject Many(IEnumerable<JToken> entities, string next = null)
        {
            var d = new JObject { ["results"] = new JArray(entities) };
            if (next != null)
                d["__next"] = next;
            return new JObject { ["d"] = d };
        }

        public static JObject Results(IEnumerable<JToken> entities)
        {
            return new JObject { ["results"] = new JArray(entities) };
        }

        public static JObject Error(string code, string message)
        {
            return new JObject
            {
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message }
                }
            };
        }
    }
}
