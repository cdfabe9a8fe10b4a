// Stand-in for the CMS host's security API, written from the add-on's calls: the current principal, access
// levels, access control lists on content and the repository that stores them (in memory).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.Security
{
    /// <summary>
    /// EPiServer's AccessLevel also declares Administer (32) and Undefined, but this stub leaves
    /// them out; FullAccess is still 63, so its mask covers the Administer bit.
    /// </summary>
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, FullAccess = 63
    }

    /// <summary>
    /// This stub declares only Replace, while EPiServer's SecuritySaveType also has types such as
    /// Modify and RecursiveReplace; the Save method in this stub ignores the value and always
    /// replaces the stored list.
    /// </summary>
    public enum SecuritySaveType { Replace }

    public static class PrincipalInfo
    {
        /// <summary>Roles that count as administrators; CmsAdmins stands for WebAdmins and Administrators.</summary>
        internal static readonly string[] AdminRoles = { "WebAdmins", "Administrators", "CmsAdmins" };

        public static IPrincipal CurrentPrincipal
        {
            get
            {
                var context = HttpContext.Current;
                return (context != null ? context.User : null) ?? Thread.CurrentPrincipal;
            }
            set
            {
                var context = HttpContext.Current;
                if (context != null) context.User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        public static bool HasAdminAccess
        {
            get
            {
                var principal = CurrentPrincipal;
                return principal != null && AdminRoles.Any(principal.IsInRole);
            }
        }

        internal static bool IsInRole(IPrincipal principal, string role)
        {
            if (string.Equals(role, "Everyone", StringComparison.OrdinalIgnoreCase)) return true;
            if (principal == null) return false;
            if (string.Equals(role, "CmsAdmins", StringComparison.OrdinalIgnoreCase) && (principal.IsInRole("WebAdmins") || principal.IsInRole("Administrators"))) return true;
            return principal.IsInRole(role);
        }
    }

    [Serializable]
    public class AccessControlEntry
    {
        public AccessControlEntry(string name, AccessLevel access) { Name = name; Access = access; }
        public string Name { get; private set; }
        public AccessLevel Access { get; private set; }

        /// <summary>
        /// In this stub every entry name is matched as a role (or as Everyone). EPiServer's entries
        /// also carry an entity type, so a user entry is matched against the user's name rather
        /// than a role.
        /// </summary>
        internal bool Matches(IPrincipal principal)
        {
            return PrincipalInfo.IsInRole(principal, Name);
        }
    }

    public interface IContentSecurityDescriptor : IReadOnly
    {
        ContentReference ContentLink { get; set; }
        bool IsInherited { get; }
        IEnumerable<AccessControlEntry> Entries { get; }
        void ToLocal();
        void Clear();
        void AddEntry(AccessControlEntry entry);
        bool HasAccess(IPrincipal principal, AccessLevel access);
    }

    public interface IEditableSecurityDescriptor : IContentSecurityDescriptor
    {
        new bool IsInherited { get; set; }
    }

    public interface IContentSecurable
    {
        IContentSecurityDescriptor GetContentSecurityDescriptor();
    }

    /// <summary>The entries of one content item; an inherited list carries its nearest local ancestor's entries.</summary>
    [Serializable]
    public class ContentAccessControlList : IEditableSecurityDescriptor
    {
        List<AccessControlEntry> _entries = new List<AccessControlEntry>();

        public ContentAccessControlList() { }
        public ContentAccessControlList(ContentReference contentLink) { ContentLink = contentLink; }

        public ContentReference ContentLink { get; set; }
        public bool IsInherited { get; set; }
        public bool IsReadOnly { get; private set; }
        public IEnumerable<AccessControlEntry> Entries { get { return _entries.ToList(); } }

        public void MakeReadOnly() { IsReadOnly = true; }

        public object CreateWritableClone()
        {
            var clone = (ContentAccessControlList)MemberwiseClone();
            clone._entries = _entries.ToList();
            clone.IsReadOnly = false;
            return clone;
        }

        void ThrowIfReadOnly()
        {
            if (IsReadOnly) throw new NotSupportedException("The access control list is read-only; edit a writable clone.");
        }

        public void ToLocal() { ThrowIfReadOnly(); IsInherited = false; }
        public void Clear() { ThrowIfReadOnly(); _entries.Clear(); }

        public void AddEntry(AccessControlEntry entry)
        {
            ThrowIfReadOnly();
            _entries.RemoveAll(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
            _entries.Add(entry);
        }

        public AccessLevel GetAccessLevel(IPrincipal principal)
        {
            return _entries.Where(e => e.Matches(principal)).Aggregate(AccessLevel.NoAccess, (level, e) => level | e.Access);
        }

        public bool HasAccess(IPrincipal principal, AccessLevel access)
        {
            return (GetAccessLevel(principal) & access) == access;
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public interface IContentSecurityRepository
    {
        IContentSecurityDescriptor Get(ContentReference contentLink);
        void Save(ContentReference contentLink, IContentSecurityDescriptor contentSecurityDescriptor, SecuritySaveType securitySaveType);
    }

    /// <summary>Access lists by content; content without a local list inherits its parent's.</summary>
    public class ContentSecurityRepository : IContentSecurityRepository
    {
        readonly Dictionary<ContentReference, ContentAccessControlList> _lists = new Dictionary<ContentReference, ContentAccessControlList>();
        readonly Func<IContentRepository> _repository;
        readonly object _lock = new object();

        public ContentSecurityRepository(Func<IContentRepository> repository)
        {
            _repository = repository;
            var root = new ContentAccessControlList(ContentReference.RootPage);
            root.AddEntry(new AccessControlEntry("Everyone", AccessLevel.Read));
            foreach (var role in PrincipalInfo.AdminRoles) root.AddEntry(new AccessControlEntry(role, AccessLevel.FullAccess));
            _lists[ContentReference.RootPage] = root;
        }

        public IContentSecurityDescriptor Get(ContentReference contentLink)
        {
            var key = contentLink.ToReferenceWithoutVersion();
            var link = key;
            var inherited = false;
            for (var depth = 0; depth < 1000 && !ContentReference.IsNullOrEmpty(link); depth++)
            {
                ContentAccessControlList stored;
                lock (_lock) _lists.TryGetValue(link, out stored);
                if (stored != null && !stored.IsInherited)
                {
                    var result = (ContentAccessControlList)stored.CreateWritableClone();
                    result.ContentLink = key;
                    result.IsInherited = inherited;
                    result.MakeReadOnly();
                    return result;
                }
                inherited = true;
                IContent content;
                if (!_repository().TryGet(link, out content)) break;
                link = content.ParentLink;
            }
            var empty = new ContentAccessControlList(key) { IsInherited = true };
            empty.MakeReadOnly();
            return empty;
        }

        /// <summary>The descriptor's entries replace the content's list (Replace is the save type the add-on uses).</summary>
        public void Save(ContentReference contentLink, IContentSecurityDescriptor contentSecurityDescriptor, SecuritySaveType securitySaveType)
        {
            var key = contentLink.ToReferenceWithoutVersion();
            var list = new ContentAccessControlList(key) { IsInherited = contentSecurityDescriptor.IsInherited };
            foreach (var entry in contentSecurityDescriptor.Entries) list.AddEntry(entry);
            lock (_lock) _lists[key] = list;
        }

        internal void Remove(ContentReference contentLink)
        {
            lock (_lock) _lists.Remove(contentLink.ToReferenceWithoutVersion());
        }

        /// <summary>Throws AccessDeniedException unless the current principal has the level on the content.</summary>
        internal void Demand(ContentReference contentLink, AccessLevel access)
        {
            if (access == AccessLevel.NoAccess) return;
            if (!Get(contentLink).HasAccess(PrincipalInfo.CurrentPrincipal, access)) throw new AccessDeniedException(contentLink);
        }
    }
}
