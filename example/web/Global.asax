<%@ Application Language="C#" %>
<%@ Import Namespace="System.Security.Principal" %>
<%@ Import Namespace="EPiServer.Framework.Initialization" %>
<%@ Import Namespace="EPiServer.Shell" %>
<%@ Import Namespace="EPiServer.Web.Hosting" %>
<script runat="server">
    // Starts the CMS host stand-in once, as the CMS does when the site starts: every [InitializableModule]
    // of the add-on runs, and the add-ons' module folders are served under the protected root path
    // (/EPiServer/EPiServer.ConnectForSharePoint/...).
    void Application_Start(object sender, EventArgs e)
    {
        InitializationEngine.Start(engine => engine.LanguageFolders.Add(Server.MapPath("~/bin/lang")));
        VirtualPathHandler.Register("ProtectedAddons", new VirtualPathNonUnifiedProvider(Paths.ProtectedRootPath, Server.MapPath("~/modules/_protected")));
    }

    // The accounts of Web.config's forms credentials are the site's administrators.
    void Application_PostAuthenticateRequest(object sender, EventArgs e)
    {
        if (User != null && User.Identity.IsAuthenticated)
        {
            Context.User = new GenericPrincipal(User.Identity, new[] { "Administrators" });
        }
    }
</script>
