// Stand-in for the CMS host's web layer (EPiServer.Web.*), written from the add-on's calls: the site definition,
// the host's web initialization module, URLs of content, virtual path providers, and MVC block/partial controllers
// with a renderer that picks the controller for a content item by its model type and a view engine that compiles the
// Razor views it names (System.Web.Razor + CodeDom, so views render with or without ASP.NET hosting); a module that
// answers a media item's URL with its bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; }
        public ContentReference GlobalAssetsRoot { get; set; }
    }

    /// <summary>The host's web module: builds the content and blob providers configured on the engine.</summary>
    [InitializableModule]
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            foreach (var setting in context.BlobProviderSettings)
                BlobFactory.Instance.AddProvider(setting.Key, (BlobProvider)Activator.CreateInstance(setting.Value));
            var map = ServiceLocator.Current.GetInstance<IContentProviderManager>().ProviderMap;
            foreach (var setting in context.ContentProviderSettings)
                map.AddProvider(setting.Item1, (ContentProvider)Activator.CreateInstance(setting.Item2, setting.Item1), setting.Item3);
            if (!ViewEngines.Engines.OfType<Mvc.RazorTemplateViewEngine>().Any()) ViewEngines.Engines.Insert(0, new Mvc.RazorTemplateViewEngine());
        }
    }

    /// <summary>Makes URL segments from names: lower case, spaces to '-', only URL-safe characters kept.</summary>
    public class UrlSegmentHandler
    {
        public virtual string GetUrlSegment(string name)
        {
            var segment = new StringBuilder();
            foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '~') segment.Append(c);
                else if (char.IsWhiteSpace(c) && segment.Length > 0 && segment[segment.Length - 1] != '-') segment.Append('-');
            }
            return segment.ToString().Trim('-');
        }
    }

    /// <summary>Gives content providers folder ids (the in-memory host keeps no folders on disk).</summary>
    public interface IFolderIDGenerator { }

    public class FolderIDGenerator : IFolderIDGenerator { }

    /// <summary>Finds the controller (BlockController&lt;T&gt; / PartialContentController&lt;T&gt;) whose T fits a model type best.</summary>
    public class TemplateResolver
    {
        readonly List<KeyValuePair<Type, Type>> _controllers;

        public TemplateResolver(IEnumerable<Assembly> assemblies)
        {
            _controllers = assemblies.SelectMany(InitializationEngine.LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract)
                .Select(t => new KeyValuePair<Type, Type>(ModelTypeOf(t), t))
                .Where(p => p.Key != null)
                .ToList();
        }

        static Type ModelTypeOf(Type controllerType)
        {
            for (var type = controllerType.BaseType; type != null; type = type.BaseType)
            {
                if (!type.IsGenericType) continue;
                var definition = type.GetGenericTypeDefinition();
                if (definition == typeof(Mvc.BlockController<>) || definition == typeof(Mvc.PartialContentController<>)) return type.GetGenericArguments()[0];
            }
            return null;
        }

        static int Depth(Type type)
        {
            var depth = 0;
            for (; type != null; type = type.BaseType) depth++;
            return depth;
        }

        public virtual Type Resolve(Type modelType)
        {
            return _controllers.Where(p => p.Key.IsAssignableFrom(modelType)).OrderByDescending(p => Depth(p.Key)).Select(p => p.Value).FirstOrDefault();
        }
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>URLs of content: "/globalassets/..." below the global assets root, "/..." below the root, from route segments.</summary>
    public class UrlResolver
    {
        readonly IContentRepository _repository;
        readonly UrlSegmentHandler _segments;

        public UrlResolver(IContentRepository repository, UrlSegmentHandler segments)
        {
            _repository = repository;
            _segments = segments;
        }

        string SegmentOf(IContent content)
        {
            var routable = content as IRoutable;
            return routable != null && !string.IsNullOrEmpty(routable.RouteSegment) ? routable.RouteSegment : _segments.GetUrlSegment(content.Name);
        }

        public virtual string GetUrl(ContentReference contentLink)
        {
            IContent content;
            if (ContentReference.IsNullOrEmpty(contentLink) || !_repository.TryGet(contentLink, out content) || content.IsDeleted) return null;
            var segments = new List<string>();
            for (var depth = 0; depth < 1000 && !content.ContentLink.CompareToIgnoreWorkID(ContentReference.RootPage); depth++)
            {
                segments.Insert(0, Uri.EscapeDataString(SegmentOf(content)));
                if (ContentReference.IsNullOrEmpty(content.ParentLink)) break;
                content = _repository.Get<IContent>(content.ParentLink);
            }
            return "/" + string.Join("/", segments);
        }

        /// <summary>The content a URL made by GetUrl points at, or null.</summary>
        public virtual IContent Route(string url)
        {
            var path = (url ?? string.Empty).Split('?')[0];
            IContent current = _repository.Get<IContent>(ContentReference.RootPage);
            foreach (var segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString))
            {
                current = _repository.GetChildren<IContent>(current.ContentLink).FirstOrDefault(c => string.Equals(SegmentOf(c), segment, StringComparison.OrdinalIgnoreCase));
                if (current == null) return null;
            }
            return current;
        }
    }

    /// <summary>Answers a request for a media item's URL (as UrlResolver.GetUrl gives it) with the item's bytes.</summary>
    public class MediaRoutingModule : System.Web.IHttpModule
    {
        public void Init(System.Web.HttpApplication application)
        {
            application.PostAuthorizeRequest += (sender, e) =>
            {
                var context = application.Context;
                var media = ServiceLocator.Current.GetInstance<UrlResolver>().Route(context.Request.AppRelativeCurrentExecutionFilePath.Substring(1)) as MediaData;
                if (media == null || media.BinaryData == null) return;
                context.Response.ContentType = System.Web.MimeMapping.GetMimeMapping(media.Name);
                using (var stream = media.BinaryData.OpenRead()) stream.CopyTo(context.Response.OutputStream);
                application.CompleteRequest();
            };
        }

        public void Dispose() { }
    }
}

namespace EPiServer.Web.Hosting
{
    /// <summary>Named virtual path providers of the host; registering one also hands it to ASP.NET.</summary>
    public static class VirtualPathHandler
    {
        static readonly Dictionary<string, VirtualPathProvider> Providers = new Dictionary<string, VirtualPathProvider>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string name, VirtualPathProvider provider)
        {
            lock (Providers) Providers[name] = provider;
            if (HostingEnvironment.IsHosted) HostingEnvironment.RegisterVirtualPathProvider(provider);
            else UseOutsideHosting(provider);
        }

        /// <summary>
        /// Outside a web site (tests, console) System.Web keeps no provider and refuses to register one, so the host puts
        /// it in HostingEnvironment's provider field itself; HostingEnvironment.VirtualPathProvider then answers with it.
        /// </summary>
        static void UseOutsideHosting(VirtualPathProvider provider)
        {
            var field = typeof(HostingEnvironment).GetFields(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(f => f.FieldType == typeof(VirtualPathProvider));
            if (field != null) field.SetValue(null, provider);
        }

        public static VirtualPathProvider GetProvider(string name)
        {
            lock (Providers)
            {
                VirtualPathProvider provider;
                return Providers.TryGetValue(name, out provider) ? provider : null;
            }
        }
    }

    /// <summary>Serves a virtual folder ("/EPiServer/") from a physical folder.</summary>
    public class VirtualPathNonUnifiedProvider : VirtualPathProvider
    {
        /// <summary>
        /// This stub takes the virtual root and the physical folder directly. EPiServer's provider
        /// is built from a name and a collection of configuration settings instead.
        /// </summary>
        public VirtualPathNonUnifiedProvider(string virtualPathRoot, string localPath)
        {
            VirtualPathRoot = "/" + virtualPathRoot.TrimStart('~').Trim('/') + "/";
            LocalPath = Path.GetFullPath(localPath);
        }

        public string VirtualPathRoot { get; private set; }
        public string LocalPath { get; private set; }

        string MapLocal(string virtualPath)
        {
            var path = "/" + (virtualPath ?? string.Empty).TrimStart('~').TrimStart('/');
            if (!path.StartsWith(VirtualPathRoot, StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(LocalPath, path.Substring(VirtualPathRoot.Length).Replace('/', Path.DirectorySeparatorChar));
        }

        public override bool FileExists(string virtualPath)
        {
            var local = MapLocal(virtualPath);
            return (local != null && File.Exists(local)) || (Previous != null && Previous.FileExists(virtualPath));
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            var local = MapLocal(virtualPath);
            if (local != null && File.Exists(local)) return new VirtualFileEx(virtualPath, local);
            return Previous != null ? Previous.GetFile(virtualPath) : null;
        }

        public override bool DirectoryExists(string virtualDir)
        {
            var local = MapLocal(virtualDir);
            return (local != null && Directory.Exists(local)) || (Previous != null && Previous.DirectoryExists(virtualDir));
        }
    }

    /// <summary>A virtual file backed by a file on disk.</summary>
    public class VirtualFileEx : VirtualFile
    {
        public VirtualFileEx(string virtualPath, string localPath) : base(virtualPath) { LocalPath = localPath; }
        public string LocalPath { get; private set; }
        public override Stream Open() { return File.OpenRead(LocalPath); }
    }
}

namespace EPiServer.Web.Mvc
{
    public abstract class BlockController<T> : Controller where T : BlockData
    {
        public abstract ActionResult Index(T currentContent);
    }

    public abstract class PartialContentController<T> : Controller where T : IContentData
    {
        public abstract ActionResult Index(T currentContent);
    }

    /// <summary>Renders a content item through the controller the template resolver picks for its model type.</summary>
    public class ContentRenderer
    {
        readonly TemplateResolver _templateResolver;
        public ContentRenderer(TemplateResolver templateResolver) { _templateResolver = templateResolver; }

        /// <summary>Builds the controller for the content and runs its Index action; the result is not executed.</summary>
        public virtual ActionResult GetResult(IContentData content, ControllerContext parentContext)
        {
            Controller controller;
            return GetResult(content, parentContext, out controller);
        }

        ActionResult GetResult(IContentData content, ControllerContext parentContext, out Controller controller)
        {
            var controllerType = _templateResolver.Resolve(content.GetType());
            if (controllerType == null) throw new InvalidOperationException("No controller renders " + content.GetType().FullName);
            controller = (Controller)ServiceLocator.Current.GetInstance(controllerType);
            var routeData = new RouteData();
            routeData.Values["controller"] = controllerType.Name.EndsWith("Controller") ? controllerType.Name.Substring(0, controllerType.Name.Length - "Controller".Length) : controllerType.Name;
            routeData.Values["action"] = "Index";
            if (parentContext != null) controller.ControllerContext = new ControllerContext(parentContext.HttpContext, routeData, controller);
            var index = controllerType.GetMethod("Index", new[] { ModelTypeParameter(controllerType) });
            return (ActionResult)index.Invoke(controller, new object[] { content });
        }

        static Type ModelTypeParameter(Type controllerType)
        {
            for (var type = controllerType.BaseType; type != null; type = type.BaseType)
                if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(BlockController<>) || type.GetGenericTypeDefinition() == typeof(PartialContentController<>)))
                    return type.GetGenericArguments()[0];
            throw new InvalidOperationException(controllerType.FullName + " is no content controller");
        }

        /// <summary>Runs the controller for the content and executes its result into the given context's response.</summary>
        public virtual void Render(ControllerContext context, IContentData content)
        {
            Controller controller;
            var result = GetResult(content, context, out controller);
            if (result != null) result.ExecuteResult(controller.ControllerContext);
        }
    }

    /// <summary>
    /// Finds a view by the path a controller names ("~/Views/..."): in the site (when hosted), or beside the binaries
    /// (the add-on ships its views there, also in a web site's bin folder).
    /// </summary>
    public class RazorTemplateViewEngine : IViewEngine
    {
        public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            return Find(partialViewName);
        }

        /// <summary>
        /// Both masterName and useCache are ignored, and the file is read again on every call.
        /// MVC's RazorViewEngine uses masterName as the view's layout; here only the compiled page
        /// type is cached, keyed by the view's path and text.
        /// </summary>
        public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
        {
            return Find(viewName);
        }

        public void ReleaseView(ControllerContext controllerContext, IView view) { }

        ViewEngineResult Find(string viewPath)
        {
            var relative = (viewPath ?? string.Empty).TrimStart('~').TrimStart('/');
            var candidates = new List<string>();
            if (HostingEnvironment.IsHosted) candidates.Add(HostingEnvironment.MapPath("~/" + relative));
            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative));
            if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath)) candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath, relative));
            var file = candidates.FirstOrDefault(File.Exists);
            return file != null ? new ViewEngineResult(new RazorTemplateView(viewPath, File.ReadAllText(file)), this) : new ViewEngineResult(candidates);
        }
    }

    /// <summary>A Razor view (@model, WebViewPage) compiled from its text with System.Web.Razor and the C# CodeDom provider.</summary>
    public class RazorTemplateView : IView
    {
        static readonly Dictionary<string, Type> Compiled = new Dictionary<string, Type>();

        public RazorTemplateView(string viewPath, string source)
        {
            ViewPath = viewPath;
            Source = source;
        }

        public string ViewPath { get; private set; }
        public string Source { get; private set; }

        public void Render(ViewContext viewContext, TextWriter writer)
        {
            var page = (WebViewPage)Activator.CreateInstance(PageType());
            page.VirtualPath = ViewPath;
            page.ViewContext = viewContext;
            page.ViewData = viewContext.ViewData;
            page.InitHelpers();
            page.ExecutePageHierarchy(new System.Web.WebPages.WebPageContext(viewContext.HttpContext, null, viewContext.ViewData.Model), writer, null);
        }

        Type PageType()
        {
            lock (Compiled)
            {
                Type type;
                if (Compiled.TryGetValue(ViewPath + "\n" + Source, out type)) return type;
                var host = new System.Web.Mvc.Razor.MvcWebPageRazorHost(ViewPath, ViewPath);
                host.NamespaceImports.Remove("System.Web.Helpers");   // not in Mono's framework
                host.NamespaceImports.Add("System.Web.Mvc");
                host.NamespaceImports.Add("System.Web.Mvc.Html");
                System.Web.Razor.GeneratorResults generated;
                using (var reader = new StringReader(Source)) generated = new System.Web.Razor.RazorTemplateEngine(host).GenerateCode(reader);
                if (!generated.Success) throw new InvalidOperationException(ViewPath + ": " + string.Join("; ", generated.ParserErrors.Select(e => e.ToString())));
                var parameters = new System.CodeDom.Compiler.CompilerParameters { GenerateInMemory = true };
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).GroupBy(a => a.GetName().Name).Select(g => g.First()))
                    parameters.ReferencedAssemblies.Add(assembly.Location);
                var results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromDom(parameters, generated.GeneratedCode);
                if (results.Errors.HasErrors) throw new InvalidOperationException(ViewPath + ": " + string.Join("; ", results.Errors.Cast<System.CodeDom.Compiler.CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString())));
                type = results.CompiledAssembly.GetTypes().First(t => typeof(WebViewPage).IsAssignableFrom(t));
                Compiled[ViewPath + "\n" + Source] = type;
                return type;
            }
        }
    }
}
