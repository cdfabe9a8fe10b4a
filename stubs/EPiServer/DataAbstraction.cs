// Stand-in for the CMS host's EPiServer.DataAbstraction, written from the add-on's calls: content types from
// [ContentType] classes, content model usage, categories, language branches, identity mapping (all in memory).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.ServiceLocation;

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
        public override string ToString() { return Name; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
        ContentType Load(int id);
        ContentType Load(string name);
        IEnumerable<ContentType> List();
    }

    /// <summary>The host's own types (root, wastebasket, folders) and every [ContentType] class of the scanned assemblies.</summary>
    public class ContentTypeRepository : IContentTypeRepository
    {
        readonly List<ContentType> _types = new List<ContentType>();

        public ContentTypeRepository(IEnumerable<Assembly> assemblies)
        {
            Register(typeof(PageData), "SysRoot");
            Register(typeof(ContentFolder), "SysContentFolder");
            var modelTypes = assemblies.SelectMany(Framework.Initialization.InitializationEngine.LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IContentData).IsAssignableFrom(t) && t.IsDefined(typeof(ContentTypeAttribute), false))
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
            foreach (var type in modelTypes) Register(type, type.Name);
        }

        void Register(Type modelType, string name)
        {
            // IDs follow registration order here: the two host types get 1 and 2, then the model
            // types follow sorted by full name. They therefore shift whenever the scanned types
            // change, whereas EPiServer keeps content type IDs in its database.
            _types.Add(new ContentType { ID = _types.Count + 1, ModelType = modelType, Name = name });
        }

        public ContentType Load(Type modelType) { return modelType == null ? null : _types.FirstOrDefault(t => t.ModelType == modelType); }
        public ContentType Load(int id) { return _types.FirstOrDefault(t => t.ID == id); }
        public ContentType Load(string name) { return _types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public IEnumerable<ContentType> List() { return _types.ToList(); }
    }

    public class ContentUsage
    {
        public ContentReference ContentLink { get; set; }
    }

    public interface IContentModelUsage
    {
        IList<ContentUsage> ListContentOfContentType(ContentType contentType);
    }

    /// <summary>Lists the stored content (wastebasket included) of a content type.</summary>
    public class ContentModelUsage : IContentModelUsage
    {
        readonly DataFactory _repository;
        public ContentModelUsage(DataFactory repository) { _repository = repository; }

        public IList<ContentUsage> ListContentOfContentType(ContentType contentType)
        {
            return _repository.AllLocalContent()
                .Where(c => c.ContentTypeID == contentType.ID)
                .Select(c => new ContentUsage { ContentLink = c.ContentLink })
                .ToList();
        }
    }

    public class Category
    {
        /// <summary>
        /// This stub drops the description argument, while EPiServer's Category keeps it as its
        /// Description property.
        /// </summary>
        public Category(string name, string description) { Name = name; }
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Categories by name; the host (or a test) saves them, the add-on looks SharePoint tags up by name.</summary>
    public class CategoryRepository
    {
        readonly List<Category> _categories = new List<Category>();
        readonly object _lock = new object();

        public virtual Category Get(string name)
        {
            lock (_lock) return _categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public virtual void Save(Category category)
        {
            lock (_lock)
            {
                if (category.ID == 0) category.ID = _categories.Count == 0 ? 1 : _categories.Max(c => c.ID) + 1;
                _categories.RemoveAll(c => c.ID == category.ID);
                _categories.Add(category);
            }
        }
    }

    public class LanguageBranch
    {
        public LanguageBranch(string languageID, string name) { LanguageID = languageID; Name = name; Enabled = true; }
        public string LanguageID { get; private set; }
        public string Name { get; private set; }
        public bool Enabled { get; set; }

        public static ILanguageBranchRepository LanguageBranchRepository
        {
            get { return ServiceLocator.Current.GetInstance<ILanguageBranchRepository>(); }
        }
    }

    public interface ILanguageBranchRepository
    {
        IList<LanguageBranch> ListEnabled();
        LanguageBranch LoadFirstEnabledBranch();
    }

    /// <summary>The site's languages; "episerver:Languages" in appSettings lists them ("en,sv"), English by default.</summary>
    public class LanguageBranchRepository : ILanguageBranchRepository
    {
        internal static string DefaultLanguage = "en";
        readonly List<LanguageBranch> _branches;

        public LanguageBranchRepository()
        {
            var configured = System.Configuration.ConfigurationManager.AppSettings["episerver:Languages"];
            var ids = string.IsNullOrWhiteSpace(configured) ? new[] { DefaultLanguage } : configured.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            _branches = ids.Select(id => new LanguageBranch(id, CultureInfo.GetCultureInfo(id).EnglishName)).ToList();
        }

        public IList<LanguageBranch> ListEnabled() { return _branches.Where(b => b.Enabled).ToList(); }
        public LanguageBranch LoadFirstEnabledBranch() { return _branches.FirstOrDefault(b => b.Enabled); }
    }

    public enum ScheduledIntervalType { Hours }

    public class MappedIdentity
    {
        public ContentReference ContentLink { get; internal set; }
        public Guid ContentGuid { get; internal set; }
        public Uri ExternalIdentifier { get; internal set; }

        public static Uri ConstructExternalIdentifier(string providerName, string providerUniqueId)
        {
            return new Uri(string.Format("epi.cms.identity://{0}/{1}", providerName, Uri.EscapeDataString(providerUniqueId)));
        }
    }

    /// <summary>Maps external identifiers to content links and guids that stay the same while the host runs.</summary>
    public class IdentityMappingService
    {
        /// <summary>
        /// Mappings live only in this list and vanish with the process; EPiServer stores them in
        /// its database, so there they survive a restart.
        /// </summary>
        readonly List<MappedIdentity> _identities = new List<MappedIdentity>();
        readonly DataFactory _repository;
        readonly object _lock = new object();

        public IdentityMappingService(DataFactory repository) { _repository = repository; }

        public virtual MappedIdentity Get(ContentReference contentLink)
        {
            if (contentLink == null) return null;
            lock (_lock) return _identities.FirstOrDefault(i => i.ContentLink.CompareToIgnoreWorkID(contentLink));
        }

        public virtual MappedIdentity Get(Guid contentGuid)
        {
            lock (_lock) return _identities.FirstOrDefault(i => i.ContentGuid == contentGuid);
        }

        public virtual MappedIdentity Get(Uri externalIdentifier, bool createMissingMapping)
        {
            lock (_lock)
            {
                var identity = _identities.FirstOrDefault(i => i.ExternalIdentifier == externalIdentifier);
                if (identity != null || !createMissingMapping) return identity;
                identity = new MappedIdentity
                {
                    ExternalIdentifier = externalIdentifier,
                    ContentLink = new ContentReference(_repository.NextId(), externalIdentifier.Host),
                    ContentGuid = Guid.NewGuid()
                };
                _identities.Add(identity);
                return identity;
            }
        }

        public virtual void Delete(Uri externalIdentifier)
        {
            lock (_lock) _identities.RemoveAll(i => i.ExternalIdentifier == externalIdentifier);
        }
    }
}
