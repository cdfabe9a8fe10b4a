using System.Configuration;
using System.Reflection;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework.Initialization;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// Starts the CMS host stand-in once per test run, as the site would at start-up: the add-on keeps
    /// the host's services in statics, so every test shares this one host.
    /// </summary>
    public static class Host
    {
        private static readonly object _lock = new object();
        private static InitializationEngine _engine;

        public static InitializationEngine Start()
        {
            lock (_lock)
            {
                if (_engine == null)
                {
                    KeepAppConfig();
                    _engine = InitializationEngine.Start();
                }
                PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("admin"), new[] { "Administrators", "CmsAdmins" });
                return _engine;
            }
        }

        /// <summary>A published content folder below the parent, as an editor makes one.</summary>
        public static ContentReference NewFolder(ContentReference parent, string name)
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var folder = repository.GetDefault<ContentFolder>(parent);
            folder.Name = name;
            return repository.Save(folder, SaveAction.Publish, AccessLevel.FullAccess);
        }

        /// <summary>
        /// Mono's System.Web, on its first use, puts the web configuration in place of the process's one; outside a
        /// web application that reads only machine.config, so the tests' App.config settings would be lost.
        /// </summary>
        private static void KeepAppConfig()
        {
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var appConfig = configSystem.GetValue(null);
            var hosted = System.Web.Hosting.HostingEnvironment.IsHosted;
            configSystem.SetValue(null, appConfig);
        }
    }
}
