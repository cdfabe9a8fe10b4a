using System.Security.Principal;
using EPiServer.Framework.Initialization;
using EPiServer.Security;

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
                    _engine = InitializationEngine.Start();
                }
                PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("admin"), new[] { "Administrators", "CmsAdmins" });
                return _engine;
            }
        }
    }
}
