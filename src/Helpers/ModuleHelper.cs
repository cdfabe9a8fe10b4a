/*
 * Resolves paths for this add-on's resources and exposes a few platform lookups. Virtual paths
 * come from Paths relative to the module that owns ModuleHelper, and physical paths are built by
 * removing the protected root from such a path and placing the rest under the local folder of the
 * "ProtectedAddons" virtual path provider. The class holds no state, so its members can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Web.Hosting;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    public static class ModuleHelper
    {
        public const string PublicVirtualPath = "/util/SharePoint/";

        public static string MyModulePath
        {
            get { return Paths.ToResource(typeof(ModuleHelper), string.Empty); }
        }

        public static string DefaultLanguageID
        {
            get
            {
                // Treats the first enabled language branch the repository returns as the default,
                // so the result follows the repository's ordering.
                return EPiServer.DataAbstraction.LanguageBranch.LanguageBranchRepository.LoadFirstEnabledBranch().LanguageID;
            }
        }

        public static string ToClientResource(string virtualPath)
        {
            return Paths.ToClientResource(typeof(ModuleHelper), virtualPath);
        }

        public static string ToResource(string virtualPath)
        {
            return Paths.ToResource(typeof(ModuleHelper), virtualPath);
        }

        public static string ToPhysicalVPP(string virtualpath)
        {
            var physicalVPPPath = string.Empty;
            var protectedAddon = VirtualPathHandler.GetProvider("ProtectedAddons") as VirtualPathNonUnifiedProvider;
            // If no provider has that name, or it is not a VirtualPathNonUnifiedProvider, the
            // method returns an empty string rather than a path.
            if (protectedAddon == null)
            {
                return physicalVPPPath;
            }
            // Slashes become the platform's separator so the result is a path under the
            // provider's local folder, e.g. "a/b.js" becomes LocalPath + "\a\b.js" on Windows.
            physicalVPPPath = string.Format(protectedAddon.LocalPath + "/{0}", virtualpath).Replace('/', System.IO.Path.DirectorySeparatorChar);
            return physicalVPPPath;
        }

        public static string ToPhysicalVPPResource(string virtualpath)
        {
            // Removing the protected root leaves a path relative to the provider's folder, ready
            // for ToPhysicalVPP to prefix; Replace removes every occurrence, not only a leading
            // one.
            var vpp = ToResource(virtualpath).Replace(Paths.ProtectedRootPath, "");
            return ToPhysicalVPP(vpp);
        }

        public static string ToPhysicalVPPClientResource(string virtualpath)
        {
            var vpp = ToClientResource(virtualpath).Replace(Paths.ProtectedRootPath, "");
            return ToPhysicalVPP(vpp);
        }

        public static IList<LanguageBranch> GetEnabledLanguages()
        {
            return EPiServer.DataAbstraction.LanguageBranch.LanguageBranchRepository.ListEnabled();
        }

        public static ShellModule GetShellModule()
        {
            var moduleTable = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<ModuleTable>();

            // Uses the assembly containing this class to find its registered shell module.
            return moduleTable.GetModuleOrDefault(Assembly.GetExecutingAssembly());
        }
    }
}
