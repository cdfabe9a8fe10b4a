// Stand-in for the CMS host's content model (EPiServer.Core and neighbours), written from the add-on's calls:
// content references, the content base classes, loader options, content exceptions and the media resolver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Security;

namespace EPiServer.Core
{
    /// <summary>Points at a content item: "id", "id_work" or "id_work_provider" ("5__sharepointcontent").</summary>
    [Serializable]
    [TypeConverter(typeof(ContentReferenceConverter))]
    public class ContentReference : IComparable
    {
        public ContentReference(int contentID) : this(contentID, 0, null) { }
        public ContentReference(int contentID, string providerName) : this(contentID, 0, providerName) { }

        public ContentReference(int contentID, int versionID, string providerName)
        {
            ID = contentID;
            WorkID = versionID;
            ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
        }

        public ContentReference(string complexReference)
        {
            ContentReference parsed;
            if (!TryParse(complexReference, out parsed)) throw new FormatException("Not a content reference: '" + complexReference + "'");
            ID = parsed.ID;
            WorkID = parsed.WorkID;
            ProviderName = parsed.ProviderName;
        }

        public int ID { get; private set; }
        public int WorkID { get; private set; }
        public string ProviderName { get; private set; }
        public bool IsExternalProvider { get { return ProviderName != null; } }

        public static readonly ContentReference EmptyReference = new ContentReference(0);
        /// <summary>
        /// RootPage, WasteBasket and GlobalBlockFolder are fixed at IDs 1, 2 and 3 in this stub,
        /// whereas in EPiServer they are read from the installed site's system and site
        /// definitions, so there the IDs depend on the installation.
        /// </summary>
        public static ContentReference RootPage { get { return new ContentReference(1); } }
        public static ContentReference WasteBasket { get { return new ContentReference(2); } }
        public static ContentReference GlobalBlockFolder { get { return new ContentReference(3); } }

        public static bool IsNullOrEmpty(ContentReference contentLink)
        {
            return contentLink == null || (contentLink.ID == 0 && contentLink.WorkID == 0);
        }

        public static ContentReference Parse(string complexReference) { return new ContentReference(complexReference); }

        public static bool TryParse(string complexReference, out ContentReference result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(complexReference)) return false;
            var parts = complexReference.Trim().Split(new[] { '_' }, 3);
            int id, work = 0;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
            if (parts.Length > 1 && parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out work)) return false;
            if (parts.Length == 2 && parts[1].Length == 0) return false;
            result = new ContentReference(id, work, parts.Length > 2 ? parts[2] : null);
            return true;
        }

        public ContentReference ToReferenceWithoutVersion() { return new ContentReference(ID, 0, ProviderName); }

        public bool CompareToIgnoreWorkID(ContentReference contentReference)
        {
            return contentReference != null && contentReference.ID == ID && contentReference.ProviderName == ProviderName;
        }

        public override string ToString()
        {
            var text = ID.ToString(CultureInfo.InvariantCulture);
            if (WorkID != 0) text += "_" + WorkID.ToString(CultureInfo.InvariantCulture);
            if (ProviderName != null) text += (WorkID != 0 ? "_" : "__") + ProviderName;
            return text;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContentReference;
            return other != null && other.ID == ID && other.WorkID == WorkID && other.ProviderName == ProviderName;
        }

        public override int GetHashCode() { return ID ^ (WorkID << 16) ^ (ProviderName == null ? 0 : ProviderName.GetHashCode()); }

        public int CompareTo(object obj)
        {
            var other = obj as ContentReference;
            return other == null ? 1 : string.CompareOrdinal(ToString(), other.ToString());
        }

        public static bool operator ==(ContentReference x, ContentReference y) { return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y); }
        public static bool operator !=(ContentReference x, ContentReference y) { return !(x == y); }
    }

    public class ContentReferenceConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType); }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) { return destinationType == typeof(string) || base.CanConvertTo(context, destinationType); }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text == null) return base.ConvertFrom(context, culture, value);
            return string.IsNullOrWhiteSpace(text) ? ContentReference.EmptyReference : ContentReference.Parse(text);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string)) return value == null ? string.Empty : value.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public interface IContentData { }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface IReadOnly
    {
        object CreateWritableClone();
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        DateTime? StartPublish { get; set; }
    }

    public enum VersionStatus { NotCreated, CheckedOut, Published }

    public interface ICategorizable
    {
        CategoryList Category { get; set; }
    }

    public interface IRoutable
    {
        string RouteSegment { get; set; }
    }

    [Serializable]
    public class CategoryList : List<int>
    {
        public CategoryList() { }
        public CategoryList(IEnumerable<int> categories) : base(categories) { }
        public override string ToString() { return string.Join(",", this); }
    }

    /// <summary>Base of all content; the repository stores a clone of what is saved.</summary>
    [Serializable]
    public abstract class ContentData : IContentData, IReadOnly
    {
        /// <summary>
        /// Nothing in this stub ever marks content read-only, so setters on loaded items never
        /// throw. In EPiServer, content loaded from the repository is read-only, and setting a
        /// property on it throws NotSupportedException until a writable clone is taken.
        /// </summary>
        public virtual ContentData CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.OnCloned();
            return clone;
        }

        object IReadOnly.CreateWritableClone() { return CreateWritableClone(); }

        /// <summary>Lets a clone take its own copies of mutable members.</summary>
        protected virtual void OnCloned() { }
    }

    [Serializable]
    public abstract class BasicContent : ContentData, IContent, ICategorizable, IContentSecurable
    {
        ContentAccessControlList _acl;

        protected BasicContent()
        {
            ContentLink = ContentReference.EmptyReference;
            ParentLink = ContentReference.EmptyReference;
            Category = new CategoryList();
        }

        public virtual string Name { get; set; }
        public virtual ContentReference ContentLink { get; set; }
        public virtual ContentReference ParentLink { get; set; }
        public virtual Guid ContentGuid { get; set; }
        public virtual int ContentTypeID { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual DateTime Created { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual DateTime Saved { get; set; }
        public virtual string ChangedBy { get; set; }
        public virtual CategoryList Category { get; set; }

        public new BasicContent CreateWritableClone() { return (BasicContent)base.CreateWritableClone(); }

        protected override void OnCloned()
        {
            if (Category != null) Category = new CategoryList(Category);
            if (_acl != null) _acl = (ContentAccessControlList)_acl.CreateWritableClone();
        }

        public IContentSecurityDescriptor GetContentSecurityDescriptor()
        {
            return _acl ?? (_acl = new ContentAccessControlList(ContentLink) { IsInherited = true });
        }

        public override string ToString() { return Name + " [" + ContentLink + "]"; }
    }

    /// <summary>The host's own page type, used for the root and the wastebasket.</summary>
    [Serializable]
    public class PageData : BasicContent, IRoutable
    {
        public virtual string RouteSegment { get; set; }
    }

    [Serializable]
    public class ContentFolder : BasicContent, IRoutable
    {
        public virtual string RouteSegment { get; set; }
    }

    [Serializable]
    public class MediaData : BasicContent, IVersionable, IRoutable
    {
        public virtual Blob BinaryData { get; set; }
        public virtual Blob Thumbnail { get; set; }
        public virtual string RouteSegment { get; set; }
        public virtual VersionStatus Status { get; set; }
        public virtual DateTime? StartPublish { get; set; }

        /// <summary>Blobs of this item live under "epi.fx.blob://default/{content guid}".</summary>
        public virtual Uri BinaryDataContainer
        {
            get { return new Uri(string.Format("{0}://{1}/{2}", Blob.BlobScheme, BlobFactory.DefaultProvider, ContentGuid.ToString("N"))); }
        }
    }

    [Serializable]
    public class ImageData : MediaData { }

    [Serializable]
    public class VideoData : MediaData { }

    /// <summary>A block; saved as shared content it also answers as IContent.</summary>
    [Serializable]
    public abstract class BlockData : ContentData, IContent, IVersionable, IContentSecurable
    {
        ContentAccessControlList _acl;
        string _name;
        ContentReference _contentLink = ContentReference.EmptyReference, _parentLink = ContentReference.EmptyReference;
        Guid _guid;
        int _typeId;
        bool _deleted;
        VersionStatus _status;
        DateTime? _start;

        /// <summary>
        /// Every block answers as IContent here through these explicit members, local blocks
        /// included. In EPiServer only shared block instances, which the host creates as runtime
        /// proxies, implement IContent.
        /// </summary>
        string IContent.Name { get { return _name; } set { _name = value; } }
        ContentReference IContent.ContentLink { get { return _contentLink; } set { _contentLink = value; } }
        ContentReference IContent.ParentLink { get { return _parentLink; } set { _parentLink = value; } }
        Guid IContent.ContentGuid { get { return _guid; } set { _guid = value; } }
        int IContent.ContentTypeID { get { return _typeId; } set { _typeId = value; } }
        bool IContent.IsDeleted { get { return _deleted; } set { _deleted = value; } }
        VersionStatus IVersionable.Status { get { return _status; } set { _status = value; } }
        DateTime? IVersionable.StartPublish { get { return _start; } set { _start = value; } }

        protected override void OnCloned()
        {
            if (_acl != null) _acl = (ContentAccessControlList)_acl.CreateWritableClone();
        }

        public IContentSecurityDescriptor GetContentSecurityDescriptor()
        {
            return _acl ?? (_acl = new ContentAccessControlList(_contentLink) { IsInherited = true });
        }
    }

    public interface ILanguageSelector
    {
        string LanguageBranch { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        public LanguageSelector(string languageBranch) { LanguageBranch = languageBranch; }
        public string LanguageBranch { get; private set; }
        public static ILanguageSelector AutoDetect() { return new LanguageSelector(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); }
    }

    public abstract class LoaderOption { }

    public class LanguageLoaderOption : LoaderOption
    {
        /// <summary>
        /// This stub returns an option with no settings, unlike EPiServer's LanguageLoaderOption,
        /// which carries a fallback behaviour that makes loads fall back to the master language.
        /// </summary>
        public static LanguageLoaderOption FallbackWithMaster() { return new LanguageLoaderOption(); }
    }

    public class LoaderOptions : IEnumerable<LoaderOption>
    {
        readonly List<LoaderOption> _options = new List<LoaderOption>();
        public void Add(LoaderOption option) { _options.Add(option); }
        public IEnumerator<LoaderOption> GetEnumerator() { return _options.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink) : base("Content with id " + contentLink + " was not found") { }
    }

    public class TypeMismatchException : Exception
    {
        public TypeMismatchException(ContentReference contentLink, Type expected, Type actual)
            : base(string.Format("Content {0} is of type {1}, not {2}", contentLink, actual.FullName, expected.FullName)) { }
    }

    public class AccessDeniedException : Exception
    {
        public AccessDeniedException() : base("Access was denied") { }
        public AccessDeniedException(ContentReference contentLink) : base("Access to content " + contentLink + " was denied") { }
    }

    /// <summary>Picks the media content type for a file extension from the [MediaDescriptor] of the content types.</summary>
    public class ContentMediaResolver
    {
        readonly IContentTypeRepository _contentTypeRepository;

        public ContentMediaResolver(IContentTypeRepository contentTypeRepository) { _contentTypeRepository = contentTypeRepository; }

        public virtual Type GetFirstMatching(string extension)
        {
            var wanted = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
            var mediaTypes = _contentTypeRepository.List().Where(t => t.ModelType != null && typeof(MediaData).IsAssignableFrom(t.ModelType)).ToList();
            foreach (var contentType in mediaTypes)
            {
                var descriptor = (MediaDescriptorAttribute)Attribute.GetCustomAttribute(contentType.ModelType, typeof(MediaDescriptorAttribute), true);
                if (descriptor != null && wanted.Length > 0 && descriptor.Extensions.Contains(wanted)) return contentType.ModelType;
            }
            // No descriptor lists the extension: the media type that declares no extensions takes any file.
            var generic = mediaTypes.FirstOrDefault(t => Attribute.GetCustomAttribute(t.ModelType, typeof(MediaDescriptorAttribute), true) == null);
            return generic != null ? generic.ModelType : null;
        }
    }
}

namespace EPiServer.Core.Transfer
{
    /// <summary>Copies content between places in the tree (handed to content providers; the add-on copies nothing).</summary>
    public interface IContentCopyHandler { }

    public class ContentCopyHandler : IContentCopyHandler { }
}

namespace EPiServer.Construction
{
    using EPiServer.Core;

    /// <summary>Creates empty instances of content types.</summary>
    public class ContentFactory
    {
        public virtual IContent CreateContent(ContentType contentType)
        {
            if (contentType == null) throw new ArgumentNullException("contentType");
            var content = (IContent)Activator.CreateInstance(contentType.ModelType);
            content.ContentTypeID = contentType.ID;
            content.ContentGuid = Guid.NewGuid();
            content.ContentLink = ContentReference.EmptyReference;
            content.ParentLink = ContentReference.EmptyReference;
            return content;
        }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { Save, Publish }
}

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ContentTypeAttribute : Attribute
    {
        public string GUID { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Validation
{
    /// <summary>Validates content before it is saved (handed to content providers; the add-on validates nothing).</summary>
    public interface IValidationService { }

    public class ValidationService : IValidationService { }
}
