// Stand-in for the CMS host's framework (EPiServer.Framework.*), written from the add-on's calls: initialization
// modules and the engine that starts the host (with the content and blob providers the site's configuration names
// and the protected add-on modules folder), blobs that keep their bytes in memory, cache policies, media
// descriptors, argument validation and the package initializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies ?? new Type[0]; }
        public Type[] Dependencies { get; private set; }
    }

    public interface IInitializableModule
    {
        void Initialize(Initialization.InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    using EPiServer.Construction;
    using EPiServer.Core;
    using EPiServer.Core.Transfer;
    using EPiServer.DataAbstraction;
    using EPiServer.Data.Dynamic;
    using EPiServer.Framework.Blobs;
    using EPiServer.Framework.Configuration;
    using EPiServer.Framework.Localization;
    using EPiServer.Packaging;
    using EPiServer.Scheduler;
    using EPiServer.Search;
    using EPiServer.ServiceLocation;
    using EPiServer.Shell;
    using EPiServer.Shell.Modules;
    using EPiServer.Validation;
    using EPiServer.Web;
    using EPiServer.Web.Hosting;
    using EPiServer.Web.Mvc;
    using System.Configuration;
    using EPiServer.Web.Routing;

    /// <summary>
    /// Starts the host: registers the host's services and every [ServiceConfiguration] of the scanned assemblies,
    /// runs ConfigureContainer and Initialize of every [InitializableModule] in dependency order, then raises InitComplete.
    /// Start(configure) builds a fresh host each time (new content tree, stores, caches).
    /// </summary>
    public class InitializationEngine
    {
        readonly List<Assembly> _assemblies = new List<Assembly>();
        readonly List<IInitializableModule> _modules = new List<IInitializableModule>();
        internal readonly List<Tuple<string, Type, Func<ContentReference>>> ContentProviderSettings = new List<Tuple<string, Type, Func<ContentReference>>>();
        internal readonly Dictionary<string, Type> BlobProviderSettings = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public InitializationEngine()
        {
            LanguageFolders = new List<string>();
            Services = new InMemoryServiceLocator();
        }

        public static InitializationEngine Current { get; private set; }

        public event EventHandler InitComplete;

        public InMemoryServiceLocator Services { get; private set; }

        /// <summary>Folders of language XML files; "~/lang" (or lang beside the binaries) when none is given.</summary>
        public IList<string> LanguageFolders { get; private set; }

        /// <summary>The assemblies scanned; when none are added, the loaded ones and those in the bin folder that use the host.</summary>
        public IList<Assembly> Assemblies { get { return _assemblies; } }

        /// <summary>Registers a content provider type (built with a string constructor taking the key) under its key.</summary>
        public void AddContentProvider(string name, Type providerType, Func<ContentReference> entryPoint = null)
        {
            ContentProviderSettings.Add(Tuple.Create(name, providerType, entryPoint));
        }

        /// <summary>Registers a blob provider type for blob ids whose host is the name ("epi.fx.blob://name/...").</summary>
        public void AddBlobProvider(string name, Type providerType)
        {
            BlobProviderSettings[name] = providerType;
        }

        public static InitializationEngine Start(Action<InitializationEngine> configure = null)
        {
            var engine = new InitializationEngine();
            if (configure != null) configure(engine);
            engine.Initialize();
            return engine;
        }

        public void Initialize()
        {
            Current = this;
            if (_assemblies.Count == 0) _assemblies.AddRange(DiscoverAssemblies());
            if (!_assemblies.Contains(typeof(InitializationEngine).Assembly)) _assemblies.Add(typeof(InitializationEngine).Assembly);

            ServiceLocator.SetLocator(Services);
            CacheManager.Clear();
            DynamicDataStoreFactory.Instance.Reset();   // reset in place: the add-on keeps the factories in statics
            BlobFactory.Instance.Reset();
            RegisterHostServices();
            Services.Scan(_assemblies);

            var localization = (LocalizationService)Services.GetInstance(typeof(LocalizationService));
            foreach (var folder in LanguageFolders.DefaultIfEmpty(DefaultLanguageFolder())) if (folder != null) localization.AddFolder(folder);
            var modulesFolder = DefaultFolder("modules/_protected");
            if (modulesFolder != null) VirtualPathHandler.Register("ProtectedAddons", new VirtualPathNonUnifiedProvider(Paths.ProtectedRootPath, modulesFolder));
            var providers = ConfigurationManager.GetSection(ProvidersSection.SectionName) as ProvidersSection;
            if (providers != null) providers.ApplyTo(this);

            _modules.AddRange(OrderModules(_assemblies.SelectMany(LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(t) && t.IsDefined(typeof(InitializableModuleAttribute), false))));
            var context = new ServiceConfigurationContext();
            foreach (var configurable in _modules.OfType<IConfigurableModule>()) configurable.ConfigureContainer(context);
            foreach (var module in _modules)
            {
                module.Initialize(this);
                var package = module as PackageInitializer;
                // AfterInstall runs on every start here, since each start builds a fresh site. The
                // CMS calls it only when the package is first installed.
                if (package != null) package.AfterInstall();
            }
            var handler = InitComplete;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        void RegisterHostServices()
        {
            var s = Services;
            var assemblies = _assemblies.ToList();
            s.AddInstance(typeof(InitializationEngine), this);
            s.AddInstance(typeof(IContentTypeRepository), new ContentTypeRepository(assemblies));
            s.Add(typeof(ContentFactory), typeof(ContentFactory), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(ContentSecurityRepository), l => new ContentSecurityRepository(() => l.GetInstance<IContentRepository>()), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(IContentSecurityRepository), l => l.GetInstance<ContentSecurityRepository>());
            s.Add(typeof(UrlSegmentHandler), typeof(UrlSegmentHandler), ServiceInstanceScope.Singleton);
            s.Add(typeof(IContentProviderManager), typeof(ContentProviderManager), ServiceInstanceScope.Singleton);
            s.Add(typeof(DataFactory), typeof(DataFactory), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(IContentRepository), l => l.GetInstance<DataFactory>());
            s.AddFactory(typeof(IContentEvents), l => l.GetInstance<DataFactory>());
            s.Add(typeof(IContentModelUsage), typeof(ContentModelUsage), ServiceInstanceScope.Singleton);
            s.Add(typeof(ContentMediaResolver), typeof(ContentMediaResolver), ServiceInstanceScope.Singleton);
            s.Add(typeof(IdentityMappingService), typeof(IdentityMappingService), ServiceInstanceScope.Singleton);
            s.Add(typeof(CategoryRepository), typeof(CategoryRepository), ServiceInstanceScope.Singleton);
            s.Add(typeof(ILanguageBranchRepository), typeof(LanguageBranchRepository), ServiceInstanceScope.Singleton);
            s.Add(typeof(LocalizationService), typeof(LocalizationService), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(BlobFactory), l => BlobFactory.Instance);
            s.AddFactory(typeof(DynamicDataStoreFactory), l => DynamicDataStoreFactory.Instance);
            s.AddFactory(typeof(TemplateResolver), l => new TemplateResolver(assemblies), ServiceInstanceScope.Singleton);
            s.Add(typeof(ContentRenderer), typeof(ContentRenderer), ServiceInstanceScope.Singleton);
            s.Add(typeof(UrlResolver), typeof(UrlResolver), ServiceInstanceScope.Singleton);
            s.Add(typeof(IFolderIDGenerator), typeof(FolderIDGenerator), ServiceInstanceScope.Singleton);
            s.Add(typeof(IContentCopyHandler), typeof(ContentCopyHandler), ServiceInstanceScope.Singleton);
            s.Add(typeof(IValidationService), typeof(ValidationService), ServiceInstanceScope.Singleton);
            s.Add(typeof(SearchHandler), typeof(SearchHandler), ServiceInstanceScope.Singleton);
            s.Add(typeof(SearchIndexConfig), typeof(SearchIndexConfig), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(ModuleTable), l => new ModuleTable(assemblies), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(ScheduledJobRepository), l => new ScheduledJobRepository(assemblies), ServiceInstanceScope.Singleton);
            s.Add(typeof(ScheduledJobExecutor), typeof(ScheduledJobExecutor), ServiceInstanceScope.Singleton);
            s.AddFactory(typeof(Logging.ILogger), l => Logging.LogManager.GetLogger("EPiServer"));
            SiteDefinition.Current = new SiteDefinition { GlobalAssetsRoot = ContentReference.GlobalBlockFolder };
        }

        static string DefaultLanguageFolder()
        {
            return DefaultFolder("lang");
        }

        /// <summary>The site's folder "~/{path}" when hosted, else {path} beside the binaries; null when it does not exist.</summary>
        static string DefaultFolder(string path)
        {
            var candidates = new List<string>();
            if (System.Web.Hosting.HostingEnvironment.IsHosted) candidates.Add(System.Web.Hosting.HostingEnvironment.MapPath("~/" + path));
            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            return candidates.FirstOrDefault(Directory.Exists);
        }

        static IEnumerable<IInitializableModule> OrderModules(IEnumerable<Type> moduleTypes)
        {
            var types = moduleTypes.Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
            var ordered = new List<Type>();
            var visiting = new HashSet<Type>();
            Action<Type> visit = null;
            visit = type =>
            {
                if (ordered.Contains(type) || !types.Contains(type)) return;
                if (!visiting.Add(type)) throw new InvalidOperationException("Circular module dependency at " + type.FullName);
                foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
                    foreach (var dependencyType in dependency.Dependencies) visit(dependencyType);
                visiting.Remove(type);
                ordered.Add(type);
            };
            types.ForEach(visit);
            return ordered.Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
        }

        static IEnumerable<Assembly> DiscoverAssemblies()
        {
            var hostName = typeof(InitializationEngine).Assembly.GetName().Name;
            Func<Assembly, bool> usesHost = a => a.GetName().Name == hostName || a.GetReferencedAssemblies().Any(r => r.Name == hostName);
            var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && usesHost(a)).ToList();
            var folders = new[] { AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath }
                .Where(f => !string.IsNullOrEmpty(f)).Select(f => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f)).Where(Directory.Exists).Distinct();
            foreach (var file in folders.SelectMany(f => Directory.GetFiles(f, "*.dll")))
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(file);
                    if (found.Any(a => a.GetName().Name == name.Name)) continue;
                    var assembly = Assembly.Load(name);
                    if (usesHost(assembly)) found.Add(assembly);
                }
                catch (Exception) { }   // not a loadable .NET assembly
            }
            return found;
        }

        /// <summary>The types of an assembly that can be loaded (a missing dependency hides only its own types).</summary>
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}

namespace EPiServer.Framework.Configuration
{
    using System.Configuration;
    using System.Xml;
    using EPiServer.Core;
    using EPiServer.Framework.Initialization;

    /// <summary>
    /// The site's providers, as its configuration file (Web.config, or App.config outside a web site) names them:
    /// <code>
    /// &lt;section name="episerver.providers" type="EPiServer.Framework.Configuration.ProvidersSection, EPiServer" /&gt;
    /// &lt;episerver.providers&gt;
    ///   &lt;contentProviders&gt;&lt;add name="key" type="Type, Assembly" entryPoint="42" /&gt;&lt;/contentProviders&gt;
    ///   &lt;blobProviders&gt;&lt;add name="host" type="Type, Assembly" /&gt;&lt;/blobProviders&gt;
    /// &lt;/episerver.providers&gt;
    /// </code>
    /// A content provider without entryPoint serves only the references that carry its name.
    /// </summary>
    public class ProvidersSection : IConfigurationSectionHandler
    {
        public const string SectionName = "episerver.providers";

        readonly List<XmlElement> _contentProviders = new List<XmlElement>();
        readonly List<XmlElement> _blobProviders = new List<XmlElement>();

        public object Create(object parent, object configContext, XmlNode section)
        {
            var result = new ProvidersSection();
            result._contentProviders.AddRange(section.SelectNodes("contentProviders/add").OfType<XmlElement>());
            result._blobProviders.AddRange(section.SelectNodes("blobProviders/add").OfType<XmlElement>());
            return result;
        }

        /// <summary>Hands the providers to the engine, which builds them when the host's web module starts.</summary>
        public void ApplyTo(InitializationEngine engine)
        {
            foreach (var add in _contentProviders)
            {
                var entryPoint = add.HasAttribute("entryPoint") ? ContentReference.Parse(add.GetAttribute("entryPoint")) : null;
                engine.AddContentProvider(add.GetAttribute("name"), Type.GetType(add.GetAttribute("type"), true), entryPoint == null ? (Func<ContentReference>)null : () => entryPoint);
            }
            foreach (var add in _blobProviders) engine.AddBlobProvider(add.GetAttribute("name"), Type.GetType(add.GetAttribute("type"), true));
        }
    }
}

namespace EPiServer.Framework.Blobs
{
    public abstract class Blob
    {
        public const string BlobScheme = "epi.fx.blob";

        protected Blob(Uri id) { ID = id; }

        public Uri ID { get; private set; }

        public abstract Stream OpenRead();

        public virtual Stream OpenWrite()
        {
            throw new NotSupportedException("Blob " + ID + " is read-only");
        }

        public virtual void Write(Stream data)
        {
            using (var target = OpenWrite()) data.CopyTo(target);
        }

        public override string ToString() { return ID.ToString(); }
    }

    public abstract class BlobProvider
    {
        public abstract Blob CreateBlob(Uri id, string extension);
        public abstract Blob GetBlob(Uri id);

        public virtual void Delete(Uri id)
        {
            throw new NotSupportedException("Blob provider " + GetType().Name + " does not delete blobs");
        }
    }

    /// <summary>Blob ids are "epi.fx.blob://{provider}/{container}/{file}"; the provider is picked by the id's host.</summary>
    public class BlobFactory
    {
        public const string DefaultProvider = "default";
        readonly Dictionary<string, BlobProvider> _providers = new Dictionary<string, BlobProvider>(StringComparer.OrdinalIgnoreCase);

        public BlobFactory() { Reset(); }

        static BlobFactory _instance;
        public static BlobFactory Instance
        {
            get { return _instance ?? (_instance = new BlobFactory()); }
        }

        internal void Reset()
        {
            lock (_providers)
            {
                _providers.Clear();
                _providers[DefaultProvider] = new MemoryBlobProvider();
            }
        }

        public void AddProvider(string name, BlobProvider provider)
        {
            lock (_providers) _providers[name] = provider;
        }

        public virtual BlobProvider GetProvider(Uri id)
        {
            lock (_providers)
            {
                BlobProvider provider;
                if (!_providers.TryGetValue(id.Host, out provider)) throw new InvalidOperationException("No blob provider is registered for '" + id.Host + "'");
                return provider;
            }
        }

        public virtual Blob CreateBlob(Uri container, string extension)
        {
            var id = new Uri(string.Format("{0}/{1}{2}", container.ToString().TrimEnd('/'), Guid.NewGuid().ToString("N"), extension));
            return GetProvider(id).CreateBlob(id, extension);
        }

        public virtual Blob GetBlob(Uri id) { return GetProvider(id).GetBlob(id); }
    }

    /// <summary>The default provider: blob bytes kept in memory by id.</summary>
    public class MemoryBlobProvider : BlobProvider
    {
        /// <summary>
        /// Blob bytes live only in this process and are cleared by BlobFactory.Reset. The CMS's
        /// default blob provider writes them to files on disk.
        /// </summary>
        readonly Dictionary<Uri, byte[]> _data = new Dictionary<Uri, byte[]>();

        public override Blob CreateBlob(Uri id, string extension) { return new MemoryBlob(id, this); }
        public override Blob GetBlob(Uri id) { return new MemoryBlob(id, this); }

        internal byte[] Read(Uri id)
        {
            lock (_data)
            {
                byte[] bytes;
                if (!_data.TryGetValue(id, out bytes)) throw new FileNotFoundException("Blob " + id + " has no data");
                return bytes;
            }
        }

        internal void Store(Uri id, byte[] bytes)
        {
            lock (_data) _data[id] = bytes;
        }

        class MemoryBlob : Blob
        {
            readonly MemoryBlobProvider _provider;
            public MemoryBlob(Uri id, MemoryBlobProvider provider) : base(id) { _provider = provider; }
            public override Stream OpenRead() { return new MemoryStream(_provider.Read(ID), false); }
            public override Stream OpenWrite() { return new CommitStream(this); }

            class CommitStream : MemoryStream
            {
                readonly MemoryBlob _blob;
                bool _committed;
                public CommitStream(MemoryBlob blob) { _blob = blob; }

                /// <summary>
                /// Written bytes reach the provider, and become readable, only when the write
                /// stream is disposed. A file blob writes straight to its file as the stream is
                /// written.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                    if (disposing && !_committed)
                    {
                        _committed = true;
                        _blob._provider.Store(_blob.ID, ToArray());
                    }
                    base.Dispose(disposing);
                }
            }
        }
    }
}

namespace EPiServer.Framework.Cache
{
    using System.Collections.Generic;

    public enum CacheTimeoutType { Undefined, Sliding, Absolute }

    public class CacheEvictionPolicy
    {
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType) : this(expiration, timeoutType, null) { }

        /// <summary>cacheKeys: the entry is removed with any of these keys.</summary>
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType, IEnumerable<string> cacheKeys)
        {
            Expiration = expiration;
            TimeoutType = timeoutType;
            CacheKeys = (cacheKeys ?? new string[0]).ToList();
        }

        public TimeSpan Expiration { get; private set; }
        public CacheTimeoutType TimeoutType { get; private set; }
        public IEnumerable<string> CacheKeys { get; private set; }
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString
        {
            get { return string.Join(",", Extensions); }
            set { Extensions = (value ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).ToArray(); }
        }

        public string[] Extensions { get; set; } = new string[0];
    }
}

namespace EPiServer.Framework.Validator
{
    public static class Validator
    {
        public static void ThrowIfNull<T>(this T value, string parameterName) where T : class
        {
            if (value == null) throw new ArgumentNullException(parameterName);
        }
    }
}

namespace EPiServer.Packaging
{
    using EPiServer.Framework;
    using EPiServer.Framework.Initialization;

    /// <summary>An add-on package's module; the host calls AfterInstall once the module is initialized in a fresh site.</summary>
    public abstract class PackageInitializer : IInitializableModule
    {
        public abstract void Initialize(InitializationEngine context);
        public abstract void AfterInstall();
        public abstract void AfterUpdate();
        public abstract void BeforeUninstall();
    }
}
