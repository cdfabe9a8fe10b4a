// Stand-in for the CMS host's shell and UI (EPiServer.Shell.*, EPiServer.UI.WebControls, EPiServer.PlugIn,
// EPiServer.Configuration), written from the add-on's calls: module paths, REST stores, the Web Forms page base
// with Translate, the admin page controls and plug-in attributes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;

namespace EPiServer.Shell.Modules
{
    public class ShellModule
    {
        public ShellModule(string resourceBasePath, IEnumerable<Assembly> assemblies)
        {
            ResourceBasePath = resourceBasePath;
            ClientResourceBasePath = resourceBasePath;
            Assemblies = assemblies.ToList();
        }

        public string ResourceBasePath { get; private set; }
        public string ClientResourceBasePath { get; private set; }
        public IList<Assembly> Assemblies { get; private set; }
    }

    /// <summary>One module per scanned add-on assembly, named after it, under Paths.ProtectedRootPath.</summary>
    public class ModuleTable
    {
        readonly List<ShellModule> _modules;

        public ModuleTable(IEnumerable<Assembly> assemblies)
        {
            var host = typeof(ModuleTable).Assembly;
            _modules = assemblies.Where(a => a != host).Select(CreateModule).ToList();
        }

        internal static ShellModule CreateModule(Assembly assembly)
        {
            return new ShellModule(Paths.ProtectedRootPath + assembly.GetName().Name + "/", new[] { assembly });
        }

        public ShellModule GetModuleOrDefault(Assembly assembly) { return _modules.FirstOrDefault(m => m.Assemblies.Contains(assembly)); }
    }
}

namespace EPiServer.Shell
{
    using EPiServer.Shell.Modules;

    public static class Paths
    {
        /// <summary>Root of the protected add-on modules; "episerver:ProtectedRootPath" in appSettings changes it.</summary>
        public static string ProtectedRootPath { get; set; } = ConfigurationManager.AppSettings["episerver:ProtectedRootPath"] ?? "/EPiServer/";

        static ShellModule ModuleOf(Type type)
        {
            var table = ServiceLocator.Current != null ? ServiceLocator.Current.GetInstance<ModuleTable>() : null;
            return (table != null ? table.GetModuleOrDefault(type.Assembly) : null) ?? ModuleTable.CreateModule(type.Assembly);
        }

        public static string ToResource(Type moduleType, string moduleRelativeResourcePath)
        {
            return ModuleOf(moduleType).ResourceBasePath + (moduleRelativeResourcePath ?? string.Empty).TrimStart('/');
        }

        public static string ToClientResource(Type moduleType, string moduleRelativeResourcePath)
        {
            return ModuleOf(moduleType).ClientResourceBasePath + (moduleRelativeResourcePath ?? string.Empty).TrimStart('/');
        }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName) { StoreName = storeName; }
        public string StoreName { get; private set; }
    }

    /// <summary>
    /// The body is empty in this stub. EPiServer's RestControllerBase also offers a protected
    /// Rest(data) helper that wraps the data in a RestResult.
    /// </summary>
    public abstract class RestControllerBase : Controller { }

    /// <summary>Writes its data as JSON.</summary>
    public class RestResult : ActionResult
    {
        public object Data { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            var response = context.HttpContext.Response;
            response.ContentType = "application/json";
            response.Write(new JavaScriptSerializer().Serialize(Data));
        }
    }
}

namespace EPiServer.Shell.WebForms
{
    public class WebFormsBase : System.Web.UI.Page
    {
        public virtual string Translate(string key) { return LocalizationService.Current.GetString(key); }
    }
}

namespace EPiServer.UI.WebControls
{
    /// <summary>The admin pages' command button.</summary>
    public class ToolButton : System.Web.UI.WebControls.Button { }

    /// <summary>The content tree control; binds to a hierarchical data source like a TreeView.</summary>
    public class PageTreeView : System.Web.UI.WebControls.TreeView { }
}

namespace EPiServer.PlugIn
{
    [Flags]
    public enum PlugInArea { AdminConfigMenu = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class GuiPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public PlugInArea Area { get; set; }
        public string Url { get; set; }
        public string UrlFromModuleFolder { get; set; }
        public string LanguagePath { get; set; }

        /// <summary>The page address: Url, or UrlFromModuleFolder inside the module of the plug-in's assembly.</summary>
        public string ResolveUrl(Type plugInType)
        {
            return !string.IsNullOrEmpty(UrlFromModuleFolder) ? Shell.Paths.ToResource(plugInType, UrlFromModuleFolder) : Url;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string LanguagePath { get; set; }
        public bool DefaultEnabled { get; set; }
        public DataAbstraction.ScheduledIntervalType IntervalType { get; set; }
        public int IntervalLength { get; set; }
        public string InitialTime { get; set; }
    }
}

namespace EPiServer.Configuration
{
    /// <summary>A configuration element; the add-on's element names the element it is read from.</summary>
    public abstract class ConfigurationElementBase : ConfigurationElement
    {
        protected ConfigurationElementBase(string elementName) { }
    }
}
