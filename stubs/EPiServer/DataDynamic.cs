// Stand-in for the CMS host's dynamic data store (EPiServer.Data, EPiServer.Data.Dynamic), written from the
// add-on's calls: stores by type keeping copies of the saved objects in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EPiServer.Data
{
    [Serializable]
    public class Identity
    {
        public Identity(long storeId, Guid externalId) { StoreId = storeId; ExternalId = externalId; }

        public long StoreId { get; private set; }
        public Guid ExternalId { get; private set; }

        public static Identity NewIdentity(Guid externalId) { return new Identity(0, externalId); }
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public string StoreName { get; set; }
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }

    public class DynamicDataStoreFactory
    {
        readonly Dictionary<string, DynamicDataStore> _stores = new Dictionary<string, DynamicDataStore>(StringComparer.OrdinalIgnoreCase);

        static DynamicDataStoreFactory _instance;
        public static DynamicDataStoreFactory Instance
        {
            get { return _instance ?? (_instance = new DynamicDataStoreFactory()); }
        }

        /// <summary>Drops every store (a fresh host start).</summary>
        internal void Reset()
        {
            lock (_stores) _stores.Clear();
        }

        static EPiServerDataStoreAttribute AttributeOf(Type type)
        {
            return (EPiServerDataStoreAttribute)Attribute.GetCustomAttribute(type, typeof(EPiServerDataStoreAttribute));
        }

        public static string GetStoreNameForType(Type type)
        {
            var attribute = AttributeOf(type);
            return attribute != null && !string.IsNullOrEmpty(attribute.StoreName) ? attribute.StoreName : type.FullName;
        }

        /// <summary>The store of the type, created on first use (the add-on's stored types ask for that).</summary>
        public virtual DynamicDataStore GetStore(Type type) { return CreateStore(type); }

        public virtual DynamicDataStore CreateStore(Type type)
        {
            // GetStore also lands here, so in this stub it never returns null, unlike EPiServer,
            // where GetStore gives null for a store that has not been created yet.
            var storeName = GetStoreNameForType(type);
            lock (_stores)
            {
                DynamicDataStore store;
                if (!_stores.TryGetValue(storeName, out store)) _stores[storeName] = store = new DynamicDataStore();
                return store;
            }
        }
    }

    /// <summary>Keeps a copy of each saved object (its public read-write properties); loads hand out fresh copies.</summary>
    public class DynamicDataStore
    {
        readonly List<KeyValuePair<Identity, object>> _rows = new List<KeyValuePair<Identity, object>>();
        readonly object _lock = new object();
        long _lastStoreId;

        static PropertyInfo IdProperty(Type type)
        {
            var property = type.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
            return property != null && property.PropertyType == typeof(Identity) && property.CanRead && property.CanWrite ? property : null;
        }

        /// <summary>
        /// Only public read-write, non-indexed properties are copied, and shallowly, so a saved
        /// list or other reference value stays shared with the caller's object; EPiServer's store
        /// writes the values to its database instead.
        /// </summary>
        static object Copy(object source)
        {
            var type = source.GetType();
            var copy = Activator.CreateInstance(type, true);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    property.SetValue(copy, property.GetValue(source, null), null);
            return copy;
        }

        int IndexOf(Identity id)
        {
            if (id == null) return -1;
            return _rows.FindIndex(r => id.ExternalId != Guid.Empty ? r.Key.ExternalId == id.ExternalId : id.StoreId > 0 && r.Key.StoreId == id.StoreId);
        }

        public virtual Identity Save(object value)
        {
            var idProperty = IdProperty(value.GetType());
            var id = idProperty != null ? (Identity)idProperty.GetValue(value, null) : null;
            lock (_lock)
            {
                var index = IndexOf(id);
                var storeId = index >= 0 ? _rows[index].Key.StoreId : ++_lastStoreId;
                var identity = new Identity(storeId, id != null && id.ExternalId != Guid.Empty ? id.ExternalId : Guid.NewGuid());
                if (idProperty != null) idProperty.SetValue(value, identity, null);
                var row = new KeyValuePair<Identity, object>(identity, Copy(value));
                if (index >= 0) _rows[index] = row; else _rows.Add(row);
                return identity;
            }
        }

        public virtual IEnumerable<T> LoadAll<T>()
        {
            lock (_lock) return _rows.Select(r => r.Value).OfType<T>().Select(v => (T)Copy(v)).ToList();
        }

        /// <summary>
        /// Queries here run in memory over fresh copies of every row, whereas EPiServer translates
        /// the query for its database.
        /// </summary>
        public virtual IQueryable<T> Items<T>()
        {
            return LoadAll<T>().AsQueryable();
        }

        public virtual void Delete(Identity id)
        {
            lock (_lock)
            {
                var index = IndexOf(id);
                if (index >= 0) _rows.RemoveAt(index);
            }
        }
    }
}
